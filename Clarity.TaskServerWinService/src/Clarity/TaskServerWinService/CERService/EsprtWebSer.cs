/*
 * Two data-contract request bodies, one for sending feedback and one for sending diagnostics with
 * an optional uploaded file, generated for use with a System.ServiceModel service client. Each is
 * a flat set of public fields that the serializer writes in the sequence given by each member's
 * Order value. Each class has a parameterless constructor, which leaves every field at its
 * default, and a constructor that fills every field in one call. String and array members marked
 * EmitDefaultValue = false are left out of the serialized message when null, while FeedbackType is
 * always written.
 */
using ClarityTaskService.CERService;

namespace Clarity.TaskServerWinService.CERService
{
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace = "http://www.sytatra.net/webservices/20090601")]
    public class SendFeedbackRequestBody
    {
        /// <summary>
        /// Order fixes this member's position in the serialized element sequence, and
        /// EmitDefaultValue = false drops the element entirely when AppName is null instead of
        /// writing an explicit nil.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public string AppName;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 1)]
        public string AppVersion;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 2)]
        public string SenderEmail;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 3)]
        public string SenderInfo;

        /// <summary>
        /// Unlike the string members, FeedbackType has no EmitDefaultValue = false, so it is
        /// serialized even when it holds the enum's default value.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order = 4)]
        public FeedbackTypeEnum FeedbackType;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 5)]
        public string Message;


        /// <summary>
        /// Leaves all strings null and FeedbackType at its default, so callers using this
        /// constructor set the fields afterwards.
        /// </summary>
        public SendFeedbackRequestBody()
        {
        }

        /// <summary>
        /// Parameter names match the field names exactly, which is why each assignment needs the
        /// this. qualifier.
        /// </summary>
        public SendFeedbackRequestBody(string AppName, string AppVersion, string SenderEmail, string SenderInfo, FeedbackTypeEnum FeedbackType, string Message)
        {
            this.AppName = AppName;
            this.AppVersion = AppVersion;
            this.SenderEmail = SenderEmail;
            this.SenderInfo = SenderInfo;
            this.FeedbackType = FeedbackType;
            this.Message = Message;
        }
    }


    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace = "http://www.sytatra.net/webservices/20090601")]
    public class SendDiagnosticsRequestBody
    {

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public string AppName;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 1)]
        public string AppVersion;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 2)]
        public string SenderEmail;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 3)]
        public string DeliverTo;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 4)]
        public string ExistingCase;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 5)]
        public string ProblemDescription;

        /// <summary>
        /// OtherKeywords and OtherValues are stored as two separate lists; neither constructor
        /// checks that they have the same count.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 6)]
        public ArrayOfString OtherKeywords;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 7)]
        public ArrayOfString OtherValues;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 8)]
        public string DiagnosticInfo;

        /// <summary>
        /// Because EmitDefaultValue is false, a null UploadedFile is omitted; UploadFileName
        /// travels as a separate member and is not derived from the bytes.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 9)]
        public byte[] UploadedFile;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false, Order = 10)]
        public string UploadFileName;

        public SendDiagnosticsRequestBody()
        {
        }

        /// <summary>
        /// Assigns each of the eleven arguments to its same-named field with no validation; the
        /// byte array is stored by reference, so later changes by the caller show up in this
        /// request.
        /// </summary>
        public SendDiagnosticsRequestBody(string AppName, string AppVersion, string SenderEmail, string DeliverTo, string ExistingCase, string ProblemDescription, ArrayOfString OtherKeywords, ArrayOfString OtherValues, string DiagnosticInfo, byte[] UploadedFile, string UploadFileName)
        {
            this.AppName = AppName;
            this.AppVersion = AppVersion;
            this.SenderEmail = SenderEmail;
            this.DeliverTo = DeliverTo;
            this.ExistingCase = ExistingCase;
            this.ProblemDescription = ProblemDescription;
            this.OtherKeywords = OtherKeywords;
            this.OtherValues = OtherValues;
            this.DiagnosticInfo = DiagnosticInfo;
            this.UploadedFile = UploadedFile;
            this.UploadFileName = UploadFileName;
        }
    }

}
