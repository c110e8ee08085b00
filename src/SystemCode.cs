/*
 * Form code read from a JPK file's KodFormularza element and its attributes.
 */
namespace BeltaVo
{
    class SystemCode
    {
        public string Code { get; set; }
        public string Value { get; set; }
        public string SchemaVersion { get; set; }
        
    }
}
