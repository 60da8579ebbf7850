/*
 * Holds the format duration and the per-stream width and height of a media file, in the shape of
 * the storage's avinfo answer.
 */
using System.Collections.Generic;

namespace Resource.ConsoleApplication.Models
{
    public class MediaInfo
    {
        public MediaFormat Format { get; set; }

        public List<MediaStream> Streams { get; set; }
    }

    public class MediaFormat
    {
        public double duration { get; set; }
    }

    public class MediaStream
    {
        public int width { get; set; }

        public int height { get; set; }
    }
}
