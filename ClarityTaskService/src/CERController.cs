/*
 * Sends a diagnostic report, with any local files packed into an in-memory zip, to a remote error
 * reporting service. Both SendDiagnostics overloads follow the same path. Each one reads the
 * service address from app settings, with a built-in fallback. It then copies each existing file
 * into a temporary folder, adds the copy to the zip and deletes it. Finally it hands the zip
 * bytes, a generated archive name, this assembly's version and the caller's data to a service
 * client. Any failure is logged and rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using log4net;

namespace ClarityTaskService
{
    internal class CERController
    {
        #region PrivateMembers
        /// <summary>
        /// The logger is named after this class and only records failures before they are rethrown.
        /// </summary>
        private static readonly ILog _Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region InternalMethods
        /// <summary>
        /// A null keywords throws inside the try, so it is logged and rethrown like any other
        /// failure. A null or empty filesToSend sends no file, leaving both the bytes and the
        /// archive name null.
        /// </summary>
        internal static void SendDiagnostics(String senderEmail, String sendTo, String existingCase, String description, Dictionary<String, String> keywords, String diagnosticInfo, IList<String> filesToSend)
        {
            try
            {
                // The endpoint comes from the CustomerErrorReportingUrl app setting, with the
                // fallback used when the setting is absent. The binding is the non-secure variant,
                // which matches the http scheme of that fallback address.
                CERService.CustomerErrorReportingSoapClient client = new CERService.CustomerErrorReportingSoapClient(getBasicHttpBinding(false), new EndpointAddress(System.Configuration.ConfigurationManager.AppSettings["CustomerErrorReportingUrl"] ?? "http://swservice.example/Software/CustomerErrorReporting.asmx"));

                CERService.ArrayOfString keywordsArray = new CERService.ArrayOfString();
                CERService.ArrayOfString valuesArray = new CERService.ArrayOfString();

                // Keys and Values of the same unchanged dictionary enumerate in matching order, so
                // index i of both arrays forms one keyword/value pair.
                keywordsArray.AddRange(keywords.Keys.ToArray());
                valuesArray.AddRange(keywords.Values.ToArray());
                byte[] diagFilesBytes = null;
                String diagFileName = null;
                if (filesToSend != null && filesToSend.Count() > 0)
                {
                    // Collect files to send
                    using (MemoryStream zip = new MemoryStream())
                    {
                        // Disposing the archive at the end of this block writes the zip's central
                        // directory. The bytes must therefore be read only after the archive
                        // closes, as done below.
                        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
                        {
                            // This temp subfolder is created on first use and is shared by both
                            // overloads.
                            string folder = Path.Combine(Path.GetTempPath(), "VelbeDorSendDiagnostics");
                            if (!Directory.Exists(folder)) { Directory.CreateDirectory(folder); }
                            foreach (var fileName in filesToSend)
                            {
                                // Missing paths are skipped without any log entry. If none of the
                                // files exist, an empty but valid zip is still sent.
                                if (File.Exists(fileName))
                                {
                                    // Only the bare file name is kept. Two inputs with the same
                                    // name in different folders map to the same copy path, the
                                    // second overwriting the first, and the archive gets two
                                    // entries with that name.
                                    var destName = Path.Combine(folder, Path.GetFileName(fileName) ?? "");
                                    File.Copy(fileName, destName, true);
                                    archive.CreateEntryFromFile(destName, Path.GetFileName(destName));
                                    File.Delete(destName);
                                }
                            }
                        }
                        // ToArray still works on the MemoryStream after the archive has closed it,
                        // and it returns the finished zip.
                        diagFilesBytes = zip.ToArray();
                        // The name is TaskFiles, then the current local tick count, then .zip, so
                        // repeated sends get distinct names.
                        diagFileName = "TaskFiles" + DateTime.Now.Ticks + ".zip";
                    }
                }
                // The application name is fixed, and the version is read from the running
                // assembly.
                client.SendDiagnostics("ClarityTask", Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                            senderEmail, sendTo, existingCase, description, keywordsArray, valuesArray, diagnosticInfo, diagFilesBytes, diagFileName);
            }
            catch (Exception ex)
            {
                // Only the exception type and message are logged. The bare throw keeps the
                // original stack trace for the caller.
                _Log.Error("Exception while collecting/sending diagnostic data: " + ex.GetType().Name + ": " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Uses the same archive flow as the overload above, but sends through a different client.
        /// That client takes plain string arrays plus the sender's first and last names. Its
        /// endpoint comes from the CustomerReportUrl app setting, with a built-in fallback.
        /// </summary>
        internal static void SendDiagnostics(String senderEmail, String sendTo, String existingCase, String description, Dictionary<String, String> keywords, String diagnosticInfo, IList<String> filesToSend, String firstName, String lastName)
        {
            try
            {
                CERApiServiceClient client = new CERApiServiceClient(System.Configuration.ConfigurationManager.AppSettings["CustomerReportUrl"] ?? "https://software.example/v1/CustomerReport");
                byte[] diagFilesBytes = null;
                String diagFileName = null;
                if (filesToSend != null && filesToSend.Count > 0)
                {
                    // Collect files to send
                    using (MemoryStream zip = new MemoryStream())
                    {
                        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
                        {
                            string folder = Path.Combine(Path.GetTempPath(), "VelbeDorSendDiagnostics");
                            if (!Directory.Exists(folder))
                            {
                                Directory.CreateDirectory(folder);
                            }
                            foreach (var fileName in filesToSend)
                            {
                                if (File.Exists(fileName))
                                {
                                    var destName = Path.Combine(folder, Path.GetFileName(fileName) ?? "");
                                    File.Copy(fileName, destName, true);
                                    archive.CreateEntryFromFile(destName, Path.GetFileName(destName));
                                    File.Delete(destName);
                                }
                            }
                        }
                        diagFilesBytes = zip.ToArray();
                        diagFileName = "TaskFiles" + DateTime.Now.Ticks + ".zip";
                    }
                }
                // The keyword keys and values come from the same unchanged dictionary, so the two
                // arrays pair up by index.
                client.SendDiagnostics("ClarityTask",
                    Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    senderEmail,
                    sendTo,
                    existingCase,
                    description,
                    keywords.Keys.ToArray(),
                    keywords.Values.ToArray(),
                    diagnosticInfo,
                    diagFilesBytes,
                    diagFileName,
                    firstName,
                    lastName);
            }
            catch (Exception ex)
            {
                _Log.Error("Exception while collecting/sending diagnostic data: " + ex.GetType().Name + ": " + ex.Message);
                throw;
            }
        }
        #endregion

        #region PrivateMethods
        /// <summary>
        /// Builds the SOAP binding. Connections get 3 minutes to open, close and send, and 10
        /// minutes to wait for a reply. Replies over 64 KiB are rejected even though reader quotas
        /// are at their maximum. MaxBufferSize is kept equal to MaxReceivedMessageSize, as buffered
        /// transfer requires.
        /// </summary>
        private static System.ServiceModel.BasicHttpBinding getBasicHttpBinding(Boolean secure)
        {
            var basicHttpBinding = new System.ServiceModel.BasicHttpBinding()
            {

                // Separate management for Open and Close timeout values between client and service 
                CloseTimeout = new TimeSpan(0, 3, 0),
                OpenTimeout = new TimeSpan(0, 3, 0),

                // Specifies how long the client will wait for a reply message before deciding that the service is not going to send one 
                // and throwing an exception.
                ReceiveTimeout = new TimeSpan(0, 10, 0),

                SendTimeout = new TimeSpan(0, 3, 0),

                // Security
                AllowCookies = false,
                BypassProxyOnLocal = false,
                //HostNameComparisonMode = From within Visual Studio we need to use WeakWildCard binding mode on own machine otherwise we may experience certificate related exception,
                //                         For production environment has to be set back to StrongWildCard.
                HostNameComparisonMode = System.ServiceModel.HostNameComparisonMode.StrongWildcard,
                // MaxBufferSize, MaxBufferPoolSize, MaxReceivedMessageSize, These values should be larger than the size of 
                //                                   the actual object and establish a slight buffer for the serialized size
                MaxBufferSize = 65536,
                MaxBufferPoolSize = 524288,
                MaxReceivedMessageSize = 65536,

                MessageEncoding = System.ServiceModel.WSMessageEncoding.Text,
                TextEncoding = System.Text.Encoding.UTF8,

                // Increase the value of properties inside ReaderQuotas property to allow 
                // large messages
                ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max,

                // Specifies whether to send the messages in streaming or buffered modes.
                TransferMode = System.ServiceModel.TransferMode.Buffered,

                UseDefaultWebProxy = true

            };
           
          // Transport security needs an https endpoint and sends no client credentials. The only
          // caller passes false, so its traffic uses plain HTTP.
          if (secure)
            {
                basicHttpBinding.Security.Mode = BasicHttpSecurityMode.Transport;
                basicHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
            }
            else
            {
                basicHttpBinding.Security.Mode = BasicHttpSecurityMode.None;
            }

            return basicHttpBinding;
        }
        #endregion
    }
}
