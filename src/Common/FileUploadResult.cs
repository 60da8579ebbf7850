/*
 * Declares a callback type that receives the storage key of an uploaded file.
 */
namespace Resource.Common
{
    public delegate void FileUploadResult(string key);
}
