/*
 * Exposes the storage settings from the appSettings section: download domain, upload host, bucket
 * and the key pair that signs tokens. Each property reads the configuration on each access and
 * gives null when its key is absent.
 */
using System.Configuration;

namespace Resource.Common
{
    public static class GlobalInit
    {
        public static string Domain
        {
            get { return ConfigurationManager.AppSettings["Domain"]; }
        }

        public static string UpHost
        {
            get { return ConfigurationManager.AppSettings["UpHost"]; }
        }

        public static string Bucket
        {
            get { return ConfigurationManager.AppSettings["Bucket"]; }
        }

        public static string AccessKey
        {
            get { return ConfigurationManager.AppSettings["AccessKey"]; }
        }

        public static string SecretKey
        {
            get { return ConfigurationManager.AppSettings["SecretKey"]; }
        }
    }
}
