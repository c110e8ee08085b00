/*
 * Carries a status reply. ZapiszStatusDoXml writes Code and Description, and writes Upo when it is
 * not empty.
 */
namespace BeltaVo
{
    public class StatusRequest
    {
        public int Code { get; set; }
        public string Description { get; set; }
        public string Details { get; set; }
        public string Upo { get; set; }
        public string Timestamp { get; set; }
        
    }
}
