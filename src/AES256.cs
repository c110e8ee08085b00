/*
 * Holds one encrypted file's bytes together with its MD5 text, file name and size text.
 */
using System;

namespace BeltaVo
{
    class AES256
    {
        public byte[] fileAES256 { get; set; }
        public String MD5 { get; set; }
        public String fileName { get; set; }
        public String fileSize { get; set; }
        public AES256() { }

    }
}
