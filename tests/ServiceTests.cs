/*
 * Provides the shared fixture for the Service collection. It starts a local storage server on a
 * fresh temporary folder at the configured upload host, then the self-hosted API, and closes the
 * API on disposal. Send and Upload wrap the HTTP client, with Upload turning name and value pairs
 * into a multipart form for an api/File action.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Web.Http.SelfHost;
using Qiniu.Storage;
using Resource.Common;
using Resource.ConsoleApplication;
using Xunit;

namespace Resource.Tests
{
    public class Service : IDisposable
    {
        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(ConfigurationManager.AppSettings["Address"]) };
        public readonly HttpSelfHostServer Server;

        public Service()
        {
            // A new GUID folder keeps each run's keys apart, so plain-scope uploads do not meet
            // files from an earlier run and get 614.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // The storage verifies tokens with the same key pair the API signs with.
            new Qiniu.StorageServer(folder, new Auth(GlobalInit.AccessKey, GlobalInit.SecretKey)).Start(GlobalInit.UpHost);
            Server = Program.Start();
        }

        public string Send(HttpMethod method, string path, HttpContent content = null)
        {
            return Http.SendAsync(new HttpRequestMessage(method, path) { Content = content }).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// parts alternate names and values: a plain name with a string becomes a text field, and
        /// name=filename with a byte array becomes a file part, so ("avatar=a.png", bytes) sends
        /// field avatar with file name a.png. An odd count fails at parts[i + 1].
        /// </summary>
        public string Upload(string action, params object[] parts)
        {
            var form = new MultipartFormDataContent();
            for (int i = 0; i < parts.Length; i += 2)
            {
                var name = ((string)parts[i]).Split('=');
                if (name.Length == 1)
                {
                    form.Add(new StringContent((string)parts[i + 1]), name[0]);
                }
                else
                {
                    form.Add(new ByteArrayContent((byte[])parts[i + 1]), name[0], name[1]);
                }
            }
            return Send(HttpMethod.Post, "api/File/" + action, form);
        }

        public void Dispose()
        {
            Server.CloseAsync().Wait();
        }
    }

    /// <summary>
    /// xUnit builds one Service for all classes in this collection, so storage and API start once.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<Service>
    {
    }
}
