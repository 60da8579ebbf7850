/*
 * Exercises the file controller's upload, token, info and rename actions over HTTP against the
 * running API and the local storage server that the shared Service fixture starts. Uploads go
 * through Service.Upload as multipart forms, and stored files are fetched back from the storage
 * domain so their bytes can be compared with what was sent.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Qiniu.Http;
using Qiniu.Storage;
using Resource.Common;
using Xunit;

namespace Resource.Tests
{
    [Collection("Service")]
    public class FileControllerTests
    {
        private readonly Service _service;

        public FileControllerTests(Service service)
        {
            _service = service;
        }

        /// <summary>
        /// A blank PNG of the given size; different sizes give different bytes, so a replaced file
        /// can be told from the first.
        /// </summary>
        private static byte[] Picture(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A GET without a query on the storage domain returns the stored bytes of the key.
        /// </summary>
        private byte[] Download(string key)
        {
            return _service.Http.GetByteArrayAsync(GlobalInit.Domain + key).Result;
        }

        [Fact]
        public void SingleFileUploadStoresTheKeyAndReplacesOnlyAHeadImage()
        {
            var first = Picture(10, 10);
            var second = Picture(12, 10);
            // The key is folder + form field name + the uploaded file's extension: field avatar,
            // file a.png and folder single/ give single/avatar.png, answered as a JSON string.
            Assert.Equal("\"single/avatar.png\"", _service.Upload("SingleFileUpload", "avatar=a.png", first, "folder", "single/"));
            Assert.Equal(first, Download("single/avatar.png"));
            // Same key, other content, not a head image: the bucket-only token cannot overwrite,
            // so the action answers null.
            Assert.Equal("null", _service.Upload("SingleFileUpload", "folder", "single/", "isHeadImg", "0", "avatar=b.png", second));
            // As a head image the token is scoped to the key, so the upload replaces the stored
            // picture.
            Assert.Equal("\"single/avatar.png\"", _service.Upload("SingleFileUpload", "folder", "single/", "isHeadImg", "1", "avatar=b.png", second));
            Assert.Equal(second, Download("single/avatar.png"));
        }

        [Fact]
        public void MultiFileUploadStoresEveryFileAndAnswersEveryKey()
        {
            // Every key is answered, joined by commas in form order.
            Assert.Equal("\"multi/one.png,multi/two.png\"", _service.Upload("MultiFileUpload", "folder", "multi/", "one=a.png", Picture(1, 1), "two=b.png", Picture(2, 2)));
            Assert.Equal(Picture(1, 1), Download("multi/one.png"));
        }

        [Fact]
        public void MediaFileUploadStoresTheClipWhoseDurationIsRead()
        {
            var clip = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "clip.mp4"));
            // The clip goes to the bucket root under field file, with rotation 90 passed along;
            // the storage makes no processing, so the uploaded bytes are what it keeps.
            Assert.Equal("\"clip.mp4\"", _service.Upload("MediaFileUpload", "avFilenameRotation", "90", "file=clip.mp4", clip));
            // Expects clip.mp4 in the output folder to be 32x24 and two seconds long; duration
            // comes from avinfo as a number.
            Assert.Equal("{\"width\":32,\"height\":24,\"duration\":2.0}", _service.Send(HttpMethod.Get, "api/File/GetMediaDuration?url=" + GlobalInit.Domain + "clip.mp4"));
        }

        [Fact]
        public void InstallPackageUploadStoresTheFileUnderItsFolderAndOwnName()
        {
            var package = Encoding.UTF8.GetBytes("package");
            // The package keeps its folder and its own file name; the version field does not
            // change the key.
            Assert.Equal("\"apps/setup.1.apk\"", _service.Upload("InstallPackageUpload", "folder", "apps/", "version", "1.0", "file=setup.1.apk", package));
            Assert.Equal(package, Download("apps/setup.1.apk"));
        }

        [Fact]
        public void GetUptokenGivesATokenTheStorageAcceptsOnlyForListedExtensions()
        {
            // The answer is a JSON string, so its quotes are trimmed to get the raw token; an
            // upper-case .JPG extension is still accepted.
            var token = _service.Send(HttpMethod.Post, "api/File/GetUptoken", new StringContent("{\"FileName\":\"own.JPG\",\"isHeadImg\":false}", Encoding.UTF8, "application/json")).Trim('"');
            ResponseInfo info = null;
            // UploadStream calls the handler before it returns, so info is set when the assert
            // runs; the bucket-only scope lets the token store key own.jpg.
            new StorageClient(GlobalInit.UpHost).UploadStream(new MemoryStream(Picture(3, 3)), "own.jpg", token, (key, respInfo, response) => info = respInfo);
            Assert.True(info.isOk());
            // An extension outside the allowed list gets null instead of a token.
            Assert.Equal("null", _service.Send(HttpMethod.Post, "api/File/GetUptoken", new StringContent("{\"FileName\":\"own.txt\",\"isHeadImg\":false}", Encoding.UTF8, "application/json")));
        }

        [Fact]
        public void GetImgInfoReadsTheStoredPictureAndRefusesOtherHosts()
        {
            _service.Upload("SingleFileUpload", "folder", "info/", "isHeadImg", "0", "pic=a.png", Picture(30, 20));
            // Width and height come from the storage's imageInfo for the uploaded 30x20 picture.
            Assert.Equal("{\"width\":30,\"height\":20}", _service.Send(HttpMethod.Get, "api/File/GetImgInfo?url=" + GlobalInit.Domain + "info/pic.png"));
            // A url on a host other than the storage domain is answered with 400.
            Assert.Equal(HttpStatusCode.BadRequest, _service.Http.GetAsync("api/File/GetImgInfo?url=http://localhost:1/info/pic.png").Result.StatusCode);
        }

        [Fact]
        public void FileReNameMovesTheKeyAndAnswersNullForAnOriginalThatDoesNotOpen()
        {
            var picture = Picture(4, 4);
            _service.Upload("SingleFileUpload", "folder", "old/", "isHeadImg", "0", "pic=a.png", picture);
            var rename = "api/File/FileReName?originp=" + GlobalInit.Domain + "old/pic.png&newp=new/pic.png";
            // The answer is the new URL, domain + newp; the second call finds no old/pic.png and
            // answers null.
            Assert.Equal("\"" + GlobalInit.Domain + "new/pic.png\"", _service.Send(HttpMethod.Get, rename));
            Assert.Equal(picture, Download("new/pic.png"));
            Assert.Equal("null", _service.Send(HttpMethod.Get, rename));
        }

        [Fact]
        public void UploadActionsAnswerAPlainPostWithAnEmptyString()
        {
            // A POST that is not multipart gets an empty JSON string rather than an error status.
            Assert.Equal("\"\"", _service.Send(HttpMethod.Post, "api/File/SingleFileUpload", new StringContent("x")));
        }
    }
}
