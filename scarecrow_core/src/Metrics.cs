/*
 * Identifies this installation and machine and posts a JSON check-in to a metrics endpoint. The
 * constructor reads or creates an install id in HKLM\SOFTWARE\Scarecrow and computes a hashed
 * device id, both kept in static fields that every instance shares. report_metric_data combines
 * the device id, version, machine and user details and the license fields of the Scarecrow it was
 * given, then sends them. Network failures are only logged.
 */
using DeviceId;
using DeviceId.Components;
using DeviceId.Formatters;
using DeviceId.Encoders;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace scarecrow_core
{
    partial class metrics
    {
        /// <summary>
        /// These are static, so constructing another metrics instance overwrites them for every
        /// reader.
        /// </summary>
        public static string install_id;
        public static string device_id;
        private Scarecrow scarecrow;

        private static string METRICS_URI = "https://metrics.fieldwatch.example/checkin";
        private static string REG_ROOT = @"HKEY_LOCAL_MACHINE\Software\scarecrow";

        public metrics(Scarecrow scarecrow)
        {
            this.scarecrow = scarecrow;
            create_install_id();
            create_device_id();
        }

        ~metrics()
        {

        }

        /// <summary>
        /// Returns true when an id was already stored, and false when a new GUID had to be created
        /// and written. The return value therefore means "existed" rather than success.
        /// CreateSubKey opens the key, or makes it if it is missing.
        /// </summary>
        public bool create_install_id()
        {
            Trace.WriteLine("Checking install ID", "info");

            using RegistryKey reg = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Scarecrow", true);
            string? reg_install_id = (string?)reg.GetValue("install_id");

            if (reg_install_id is not null)
            {
                Trace.WriteLine($"Install ID already exists: {reg_install_id}", "info");
                install_id = reg_install_id;
                return true;

            }
            else
            {
                install_id = Guid.NewGuid().ToString();
                Trace.WriteLine($"No install_id found, creating a new one: {install_id}", "info");
                reg.SetValue("install_id", install_id);
                return false;

            }
        }

        /// <summary>
        /// Hashes the machine name, OS version and MAC addresses, so the id stays the same across
        /// installs on one machine.
        /// </summary>
        public void create_device_id()
        {
            // The formatter hashes the combined components with SHA-256 and base64url-encodes the
            // 32-byte digest. The id is therefore always 43 characters, however many MAC addresses
            // are found.
            device_id = new DeviceIdBuilder()
                .AddMachineName()
                .AddOsVersion()
                .AddMacAddress()
                .UseFormatter(new HashDeviceIdFormatter(() => System.Security.Cryptography.SHA256.Create(), new Base64UrlByteArrayEncoder()))
                .ToString();
            Trace.WriteLine($"Device ID: {device_id}", "info");
        }



        /// <summary>
        /// The payload carries the device id but not install_id. The version comes from the entry
        /// assembly's informational version attribute.
        /// </summary>
        public async Task report_metric_data()
        {
            metric_data metric_data;

            metric_data = new metric_data()
            {
                device_id = metrics.device_id,
                scarecrow_version = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion,
            };
            
            Trace.WriteLine(metric_data.scarecrow_version,"info");

            metric_data.machine_name = Environment.MachineName;
            metric_data.os_version = Environment.OSVersion.Version.ToString();
            metric_data.user_name = Environment.UserName;
            metric_data.time_zone = TimeZoneInfo.Local.DisplayName;

            metric_data.license_level = scarecrow.license_manager.get_license_level();
            metric_data.license_type = scarecrow.license_manager.get_license_type();
            metric_data.license_issued_to = scarecrow.license_manager.get_license_issued_to();

            var json_data = JsonSerializer.Serialize(metric_data);

            // Creates a new HttpClient for each report. BaseAddress is set, but PostAsync is given
            // the absolute URI anyway.
            using var httpClient = new HttpClient();
            httpClient.BaseAddress = new Uri(METRICS_URI);

            var content = new StringContent(json_data, Encoding.UTF8, "application/json");

            Trace.WriteLine("Json Metric data: " + content.ToString());

            // Only the POST is inside the try. Exceptions from the version lookup or serialization
            // above reach the caller.
            try
            {
                var response = await httpClient.PostAsync(METRICS_URI, content);

                // Any 2xx status counts as success, even though the failure log text mentions 200
                // OK.
                if (response.IsSuccessStatusCode)
                {
                    Trace.WriteLine("Metric data report succeeded", "info");
                }
                else
                {
                    Trace.WriteLine("Metric data report failed (did not return 200 OK)", "error");
                }
            } catch(Exception ex) {
                Trace.WriteLine($"HTTP Post exception: {ex}", "error");
            }

            

        }
    }
}
