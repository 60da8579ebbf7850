/*
 * Builds upload policies and signed tokens from the configured settings and sends uploads and key
 * moves to the storage host at GlobalInit.UpHost. UploadFileStream forms the key as name.extension
 * and builds a one-hour policy through CreatePolicy. It then adds the notify URL and, for media,
 * the processing operations, signs the policy and hands the stream and the caller's handler to
 * StorageClient. The other public methods reuse the same key and policy rules.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Qiniu.Storage;

namespace Resource.Common
{
    public static class FileOperator
    {
        /// <summary>
        /// A new Auth is built from the configured key pair on every read.
        /// </summary>
        private static Auth Auth
        {
            get { return new Auth(GlobalInit.AccessKey, GlobalInit.SecretKey); }
        }

        public static void UploadFileStream(Stream stream, string name, string extension, CompletionHandler handler, bool isMedia, string persistentOps, string notifyUrl, bool isHeadImg, string rotate)
        {
            var key = name + "." + extension;
            var policy = CreatePolicy(key, isHeadImg);
            policy.NotifyUrl = notifyUrl;
            if (isMedia)
            {
                // Rotation is appended only when it is neither null, empty nor "0": ops
                // "avthumb/mp4" with rotate "90" become "avthumb/mp4/rotate/90".
                policy.PersistentOps = string.IsNullOrEmpty(rotate) || rotate == "0" ? persistentOps : persistentOps + "/rotate/" + rotate;
            }
            // UploadStream blocks until the storage answers, then calls handler with the key, the
            // response status and the body.
            new StorageClient(GlobalInit.UpHost).UploadStream(stream, key, Auth.CreateUploadToken(policy), handler);
        }

        public static void PackageFileStream(Stream stream, string name, string extension, CompletionHandler handler, string notifyUrl)
        {
            UploadFileStream(stream, name, extension, handler, false, null, notifyUrl, false, null);
        }

        public static Task<bool> FileRename(string oldKey, string newKey)
        {
            // Runs the blocking move on the thread pool; the task gives true only for status 200
            // with no error.
            return Task.Run(() => new StorageClient(GlobalInit.UpHost).Move(Auth, oldKey, newKey).isOk());
        }

        public static string GetUploadToken(string name, string extension, bool isHeadImg)
        {
            return Auth.CreateUploadToken(CreatePolicy(name + "." + extension, isHeadImg));
        }

        /// <summary>
        /// A head image gets scope bucket:key, which lets the upload replace that key; the
        /// bucket-only scope can create a key but not overwrite it with other content (the storage
        /// answers 614). Deadline is Unix seconds one hour ahead.
        /// </summary>
        private static PutPolicy CreatePolicy(string key, bool isHeadImg)
        {
            return new PutPolicy
            {
                Scope = isHeadImg ? GlobalInit.Bucket + ":" + key : GlobalInit.Bucket,
                Deadline = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()
            };
        }
    }
}
