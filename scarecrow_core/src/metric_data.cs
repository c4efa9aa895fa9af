/*
 * A plain property bag serialized to JSON for the check-in. The property names become the JSON
 * field names as written, for example "device_id" and "license_issued_to".
 */
namespace scarecrow_core
{
    class metric_data
    {
        public string device_id { get; set; }
        public string machine_name { get; set; }
        public string os_version { get; set; }
        public string user_name { get; set; }
        public string time_zone { get; set; }
        public string scarecrow_version { get; set; }
        public string license_level { get; set; }
        public string license_type { get; set; }
        public string license_issued_to { get; set; }
    }
}
