using System.Collections.Generic;

namespace BeltaVo
{
    /// <summary>
    /// Body of the finish request, serialized to JSON with these property names.
    /// </summary>
    class FinishUploadObject
    {
        /* properties & fields */
        public string ReferenceNumber { get; set; } /* Numer z InitUploadObject.ReferenceNumber*/
        public List<string> AzureBlobNameList { get; set; } = new List<string>(); /* Lista nazw z InitUploadObject.BlobName */

    }
}
