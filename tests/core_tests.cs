/*
 * xUnit checks of scarecrow_core parts against the live registry and files. They check that config
 * parsing keeps only complete entries, and that the registry manager creates keys only under HKLM
 * and on cleanup removes just the branch it made. They also check that unsigned licence tokens are
 * refused, that the install id persists, and that AutoStartup's registry value and scheduled task
 * behave across repeated calls. These tests share HKLM\SOFTWARE\Scarecrow and the task folder with
 * protection_tests, which is why the assembly turns off parallel runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using scarecrow_core;
using Xunit;

namespace scarecrow_tests
{
    public class core_tests
    {
        [Fact]
        public void config_lists_complete_entries_and_missing_file_fails()
        {
            string path = Path.GetTempFileName();
            // The second process and the second key each lack a field, so both must be dropped.
            // The doubled backslash in this verbatim string reaches the config as two characters
            // and must come back unchanged.
            File.WriteAllText(path, @"<conf>
  <process><name>procmon</name></process>
  <process><other>x</other></process>
  <registry_key><root>HKEY_LOCAL_MACHINE</root><name>SOFTWARE\\Wine</name></registry_key>
  <registry_key><name>SOFTWARE\\NoRoot</name></registry_key>
</conf>");
            var config = new ConfigManager();

            // A missing file gives false instead of throwing, and it is tried first on the same
            // manager, so the later load must succeed regardless.
            Assert.False(config.load_config(path + ".missing"));
            Assert.True(config.load_config(path));
            Assert.Equal(new[] { "procmon" }, config.get_process_names());
            // Registry keys come back as pairs, with Key holding the root name and Value the path.
            var key = Assert.Single(config.get_registry_keys());
            Assert.Equal("HKEY_LOCAL_MACHINE", key.Key);
            Assert.Equal(@"SOFTWARE\\Wine", key.Value);
            File.Delete(path);
        }

        [Fact]
        public void registry_keys_only_under_hklm_and_cleanup_spares_existing_keys()
        {
            // The pre-existing parent lets the test show that cleanup removes only what the
            // manager added beneath it.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\scarecrow_test_existing").Close();
            var registry = new RegistryManager();

            // A root other than HKEY_LOCAL_MACHINE is refused, and nothing may appear under either
            // hive.
            Assert.False(registry.create_registry_key("HKEY_CURRENT_USER", @"SOFTWARE\\scarecrow_test_other"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\scarecrow_test_other"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\scarecrow_test_other"));

            // The path uses the doubled backslashes that the config yields, and it adds two levels
            // below the existing key.
            Assert.True(registry.create_registry_key("HKEY_LOCAL_MACHINE", @"SOFTWARE\\scarecrow_test_existing\\new\\deeper"));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\scarecrow_test_existing\\new\\deeper"));

            // Must remove the new branch while the pre-existing parent stays, and must leave no
            // artifact listed.
            registry.delete_all_registry_keys();
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\scarecrow_test_existing\\new"));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\scarecrow_test_existing"));
            Assert.Empty(registry.get_running_registry_artifacts());
            // Removes the parent this test made, so reruns start alike.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\scarecrow_test_existing");
        }

        /// <summary>
        /// Base64url without padding, which is the JWT segment form, so a token can be assembled by
        /// hand.
        /// </summary>
        static string base64_url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        [Fact]
        public void unsigned_license_token_is_refused_and_level_stays_free()
        {
            var license = new LicenseManager();
            // The header and payload are well formed, with exp later than iat and nbf, but the
            // third segment is not an ES384 signature, so the refusal rests on the signature.
            string unsigned_token = base64_url(@"{""alg"":""ES384"",""typ"":""JWT""}") + "." +
                base64_url(@"{""license_type"":""alpha_tester"",""issued_to"":""test"",""exp"":4102444800,""iat"":1700000000,""nbf"":1700000000}") +
                "." + base64_url("no signature");

            Assert.ThrowsAny<Exception>(() => license.set_license_token(unsigned_token));
            // A string with no token structure is refused as well. After both failures the level
            // and type must still hold their free defaults.
            Assert.ThrowsAny<Exception>(() => license.set_license_token("<LICENSE_TOKEN>"));
            Assert.Equal("FREE", license.get_license_level());
            // The type is the four-letter string "null", not a null reference.
            Assert.Equal("null", license.get_license_type());
        }

        [Fact]
        public void install_id_is_stored_once_and_found_again()
        {
            // Removing install_id first means the id read after new Scarecrow() comes from this
            // run.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Scarecrow"))
                key.DeleteValue("install_id", false);

            var scarecrow = new Scarecrow();
            string first_id = metrics.install_id;
            // A second metrics instance must find the stored id, report success, and leave the
            // static id and the registry value as they were.
            var second = new metrics(scarecrow);

            Assert.True(second.create_install_id());
            Assert.Equal(first_id, metrics.install_id);
            Assert.Equal(first_id, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Scarecrow").GetValue("install_id"));
        }

        [Fact]
        public void autostart_value_is_only_changed_and_task_calls_are_idempotent()
        {
            // The value is removed first to show that autostart_registry_on only updates an
            // existing value and does not add a missing one.
            var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Scarecrow");
            key.DeleteValue("autostart", false);
            AutoStartup.autostart_registry_on();
            // Under Mono, closing one handle to a key drops every other open handle to it, so each
            // check opens the key again.
            key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Scarecrow", true);
            Assert.DoesNotContain("autostart", key.GetValueNames());
            key.SetValue("autostart", 0);
            key.Close();
            AutoStartup.autostart_registry_on();
            Assert.Equal(1, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Scarecrow").GetValue("autostart"));
            AutoStartup.autostart_registry_off();
            Assert.Equal(0, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Scarecrow").GetValue("autostart"));

            // The first delete clears any leftover task. A second delete must still return true
            // when no task exists, and creating twice must succeed both times and leave the task
            // present.
            AutoStartup.delete_autostart_schedule_task();
            Assert.True(AutoStartup.delete_autostart_schedule_task());
            Assert.True(AutoStartup.create_autostart_schedule_task());
            Assert.True(AutoStartup.create_autostart_schedule_task());
            Assert.True(protection_tests.task_exists());
            Assert.True(AutoStartup.delete_autostart_schedule_task());
            Assert.False(protection_tests.task_exists());
        }
    }
}
