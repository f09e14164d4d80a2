using System;

using Clarity.DistributedTasks.TaskService;

using Clarity.Tasks.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Clarity.DistributedTasks
{
    public class TaskManagerConsts
    {
        public enum TaskServerLocation : int
        {
            OnPremise = 1
            , ClarityCloud = 2
        };
        public enum TaskServerProcessingTypes : int
        {
            ClarityRevitTaskServer = 0
            , ClarityCloudTaskServer = 1
            , ClarityWindowsTaskServer = 2
            , FILE_ACCESSOR = 3
            // processor names (ToString) that the Windows task server's plug-ins give the central server
            , SingleTask = 4
            , ClientBackgroundServer = 5
            , BackupTimerToServiceDirectly = 6
            // processor names that the modeller's database export and metrics plug-ins give the central server
            , Plugin = 7
            , Worker = 8
            // no task server in particular: a plug-in's own look-up of a server setting or a sign-in
            , None = -1
            // processor name of a plug-in's look-up that runs on the central server's schedule (Navisworks to Glue)
            , TIMER = 9
            // processor name of a modeller plug-in's own calls to the central server (model viewer ids, model checks)
            , Local = 10
        };

        public enum TaskStatusEnum
        {
            Unknown
            , New
            , InProgress
            , Completed
            , Error
            , Killed
            , Uploading
            , Cancelled
            , Cancelling
            , Queued
            , Claimed
            , Failed
        }

        public enum TaskScopeEnum
        {
            Server,
            Project,
            File,
            internalModel = File
        }

        internal delegate void CleanFolderDelegate(string token, TaskService.FileUploadDestination dest, string path);
        internal delegate void FileUploadDelegate(string token, TaskService.FileUploadDestination dest, byte[] contents, string path);
        internal delegate System.Threading.Tasks.Task FileUploadDelegateAsync<T>(string token, TaskService.FileUploadDestination dest, byte[] contents, string localtion);
      
        internal delegate T[] GivesArray<T>(string token);
      
        internal delegate T OddballSignature<T>(string token, string s1, string s2, int p1, T obj);
        internal delegate T OddballSignature2<T>(string token, string s1, string s2, int p1, string s3, T obj);
      
        internal delegate T LookupObjectById<T>(string token, int id);
        internal delegate T GetObjectById<T>(string token, int id);

        internal delegate T StringAndId<T>(string token, int id);
        internal delegate bool StringAndIdBoolRet<T>(string token, int id);
        internal delegate bool FourStringsAndAList<T>(string token
                                                     , string s1
                                                     , string s2
                                                     , string s3
                                                     , T[] arr);

        internal delegate bool FiveStringsAndAList<T>(string token
                                             , string s1
                                             , string s2
                                             , string s3
                                             , string s4
                                             , T[] arr);

        internal delegate bool ThreeStringsAndAList<T>(string token
                                                      , string s1
                                                      , string s2
                                                      , T[] arr);

        internal delegate System.Threading.Tasks.Task TaskReturnedArrayAndTaskId<T>(string serviceToken
                                                            , int taskId
                                                            , T[] arr);

        internal delegate T[] FiveStringsGivesArray<T>(string token
                                                      , string s1
                                                      , string s2
                                                      , string s3
                                                      , string s4);

        internal delegate T[] ThreeStringsGivesArray<T>(string token
                                                       , string s1
                                                       , string s2);

        internal delegate T[] OneStringGivesArray<T>(string token
                                                       , string s1);

        internal delegate void FiveStrings<T>(string token
                                            , string s1
                                            , string s2
                                            , string s3
                                            , string s4);

        internal delegate void ThreeStringsAndAnIntReturnsNothing<T>(string token
                                                                    , string s1
                                                                    , string s2
                                                                    , int i1);

        internal delegate void FourStrings<T>(string s1
                                            , string s2
                                            , string s3
                                            , string s4);
        internal delegate string ThreeStringsGivesString(string s1
                                            , string s2
                                            , string s3);

        internal delegate string SecureStringGivesString(AdminService.ClarityServiceHeader header
                                                        , string s1);

        internal delegate bool OneStringAndObject<T>(string token, T obj);

        internal delegate bool OneStringAndObjectCloudTask<T>(string token, T obj, float t, string d);

        internal delegate bool RegistrationDelegate<T>(string token
                                                      , string s1
                                                      , string s2
                                                      , string s3
                                                      , string s4
                                                      , string s5
                                                      , T[] arr
                                                      , int i1
                                                      , int i2
                                                      , bool b1);

        internal delegate void OneStringOneIntOneArray<T>(string token, int i1, T[] arr);
    }

    [Serializable]
    public class TaskProcessEnvironment
    {
        public TaskProcessEnvironment()
        {
            Version = 1.0;
            Id = 0;
        }
        // log4net veritas - need to not have log4net statements
        // in the actual transport object, so this must not live
        // in the service code itself.

        public int Id
        {
            get;
            set;
        }

        public double Version { get; private set; }
        public Environment ProcessEnvironment { get; set; }
        public string Serialize()
        {
            return TaskSerializer.Serialize(this);
        }
        public class Environment
        {
            public string ClarityHostServer { get; set; }
            public string ClarityPDFDriver { get; set; }
            public string ClarityTaskInstance { get; set; }
            public string ClaritySecurityContext { get; set; }
            public string ClarityWindowsUserSid { get; set; }
        }
    }

    /// <summary>
    /// Task serialization methods.
    /// </summary>
    public static class TaskSerializer
    {
        /// <summary>
        /// Serializes the cloud parameters into a JSON string.
        /// </summary>
        /// <param name="cp">The cloud parameters to serialize.</param>
        /// <returns>The serialized string of the cloud parameters.</returns>
        public static string Serialize(CloudParams cp)
        {
            return JsonConvert.SerializeObject(cp);
        }
        public static string GenerateDASecurityToken(string json)
        {
            return EncryptionHelper.HashToReadable256(json, "DA_SECURITY_KEY_PLACEHOLDER");
        }
        public static CloudParams DeSerializeParams(string input)
        {
            return JsonConvert.DeserializeObject<CloudParams>(input);
        }

        /// <summary>
        /// Serializes a task with minimal input to only store the ID.
        /// </summary>
        /// <param name="t">The task to serialize with minimal parameters.</param>
        /// <returns>The minimal serialized string of the task.</returns>
        public static string SerializeStaticIdentityTask(Task t)
        {
            var min = new TaskMinComparer(t.GetInternalITaskInterface());
            return JsonConvert.SerializeObject(min);
        }

        /// <summary>
        /// Serializes the input task into a JSON string.
        /// </summary>
        /// <param name="t">The task object to serialize.</param>
        /// <returns>The serialized string of the task.</returns>
        public static string Serialize(Task t)
        {
            var onpremise = t.GetInternalOnPremiseTask();
            string serialized = string.Empty;
            if (onpremise != null)
            {
                serialized =
                    JsonConvert.SerializeObject(onpremise, Formatting.None, new StringEnumConverter());
            }
            else
            {
                serialized = JsonConvert.SerializeObject((object)t.GetInternalCloudHybridTask() ?? t, Formatting.None, new StringEnumConverter());
            }
            return serialized;
        }

        /// <summary>
        /// Deserializes a JSON string into a task object.
        /// </summary>
        /// <param name="input">The JSON string input.</param>
        /// <returns>The deserialized task object.</returns>
        public static Task DeSerialize(string input)
        {
            return Task.CreateOnPremiseTask(JsonConvert.DeserializeObject<WebTask>(input));
        }

        /// <summary>
        /// Serializes the task process environment into a JSON string.
        /// </summary>
        /// <param name="tte">The task process environment to serialize.</param>
        /// <returns>The serialized string of the task process environment.</returns>
        public static string Serialize(TaskProcessEnvironment tte)
        {
            return JsonConvert.SerializeObject(tte);
        }

        /// <summary>
        /// Deserializes a JSON string into a task process environment object.
        /// </summary>
        /// <param name="input">The JSON string input.</param>
        /// <returns>The deserialized task process environment object.</returns>
        public static TaskProcessEnvironment DeSerializeProcessEnvironment(string input)
        {
            return JsonConvert.DeserializeObject<TaskProcessEnvironment>(input);
        }
    }

    public class TrimmingJsonConverter : JsonConverter
    {
        public override bool CanRead => false;
        public override bool CanWrite => true;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(string);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var str = (string)reader.Value;
            str = str?.Trim();
            return str;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is string str)
            {
                str = str?.Trim();
                writer.WriteValue(str);
            }
        }
    }
}
