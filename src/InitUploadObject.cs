/*
 * Holds the reply to the signed InitUpload request. Program passes it to PutBlob and FinishUpload,
 * and reads ReferenceNumber for the final status call. Each FileList item describes one upload
 * target, given as a URL, an HTTP method and headers.
 */
using System.Collections.Generic;

namespace BeltaVo
{
    class InitUploadObject
    {

        public string ReferenceNumber
        {
            get;
            set;
        }

        public int TimeoutInSec
        {
            get;
            set;
        }

        public List<FileList> RequestToUploadFileList
        {
            get;
            set;
        }


        public class FileList
        {
            public string BlobName
            {
                get;
                set;
            }
            public string FileName
            {
                get;
                set;
            }
            public string Url
            {
                get;
                set;
            }
            public string Method
            {
                get;
                set;
            }
            public List<Headers> HeaderList
            {
                get;
                set;
            }
            /// <summary>
            /// Each header is a key/value pair in a list, so one key can appear more than once.
            /// </summary>
            public class Headers
            {
                public string Key
                {
                    get;
                    set;
                }
                public string Value
                {
                    get;
                    set;
                }
            }
        }

    }
}
