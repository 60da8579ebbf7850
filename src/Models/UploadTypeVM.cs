/*
 * Request body naming the file to upload and whether it is a head image.
 */
namespace Resource.ConsoleApplication.Models
{
    public class UploadTypeVM
    {
        public string FileName { get; set; }

        public bool isHeadImg { get; set; }
    }
}
