using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

using Clarity.SysUtils;

using System.Net;
namespace Clarity.Integrations
{
    internal static class DownloadRequest
    {
        public static async Task<bool> DownloadCopyAsync(string user, string password, string domain, string url, string destFile)
        {
            int byteRange = 500000;
            long totalRead = 0;
            long totalReads = 0;

            try
            {
                destFile.DeleteIfExists();
                using (HttpClient httpClient = new HttpClient(new HttpClientHandler()
                {
                    Credentials = new NetworkCredential(user, password, domain)
                }))

                //Use the HttpCompletionOption as ResponseHeadersRead so that the reads will return when all the response header are retrieved
                using (var responseClient = httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).Result)
                {
                    responseClient.EnsureSuccessStatusCode();
                    using (Stream contentStream = await responseClient.Content.ReadAsStreamAsync())
                    {
                        using (Stream fileStream = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                        {
                            var buffer = new byte[byteRange];
                            bool isMoreToRead = true;

                            do
                            {
                                var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);

                                if (read == 0)
                                {
                                    //Indicate end of the file read and break the loop.
                                    fileStream.Close();
                                    isMoreToRead = false;
                                }
                                else
                                {
                                    //If the file needs to be downloaded in chunks to display the progress, the totalread and totalReads could be used
                                    await fileStream.WriteAsync(buffer, 0, read);
                                    totalRead += read;
                                    totalReads += 1;
                                }

                            } while (isMoreToRead);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Uncaught error download file! " + e.Message);
                return false;
            }

            return true;
        }

        public static async Task<bool> DownloadCopyAsync(HttpClient httpClient, string url, string destFile)
        {
            int byteRange = 500000;
            long totalRead = 0;
            long totalReads = 0;

            try
            {
                destFile.DeleteIfExists();

                //Use the HttpCompletionOption as ResponseHeadersRead so that the reads will return when all the response header are retrieved
                using (var responseClient = httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).Result)
                {
                    responseClient.EnsureSuccessStatusCode();
                    using (Stream contentStream = await responseClient.Content.ReadAsStreamAsync())
                    {
                        using (Stream fileStream = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                        {
                            var buffer = new byte[byteRange];
                            bool isMoreToRead = true;

                            do
                            {
                                var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);

                                if (read == 0)
                                {
                                    //Indicate end of the file read and break the loop.
                                    fileStream.Close();
                                    isMoreToRead = false;
                                }
                                else
                                {
                                    //If the file needs to be downloaded in chunks to display the progress, the totalread and totalReads could be used
                                    await fileStream.WriteAsync(buffer, 0, read);
                                    totalRead += read;
                                    totalReads += 1;
                                }

                            } while (isMoreToRead);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Uncaught error download file! " + e.Message);
                return false;
            }


            return true;
        }
    }


}
