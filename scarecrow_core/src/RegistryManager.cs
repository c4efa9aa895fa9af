/*
 * Creates registry keys under HKEY_LOCAL_MACHINE on request and remembers how to remove them.
 * Before each create it walks the key path from the top to find the first component that doesn't
 * exist yet and records that prefix. delete_all_registry_keys can then remove the subtree this
 * code added while leaving pre-existing parents alone. Any root other than HKEY_LOCAL_MACHINE is
 * rejected with false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace scarecrow_core;

[SupportedOSPlatform("windows")]
public class RegistryManager
{
    /// <summary>
    /// Every key that was created successfully, exactly as passed in;
    /// get_running_registry_artifacts returns this list.
    /// </summary>
    private List<string> scarecrow_registry_entries;
    /// <summary>
    /// The topmost newly created prefixes, each deleted as a whole tree at cleanup.
    /// </summary>
    private List<string> scarecrow_registry_cleanup_list;

    public RegistryManager()
    {
        scarecrow_registry_entries = new List<string>();
        scarecrow_registry_cleanup_list = new List<string>();
    }

    ~RegistryManager()
    {

    }

    public bool create_registry_key(string registry_root, string new_registry_key)
    {
        Trace.WriteLine($"Creating {registry_root} :: {new_registry_key}","reg" );
        if (registry_root == @"HKEY_LOCAL_MACHINE")
        {
            //break apart registry key
            string[]  str_components = new_registry_key.Split(new[] { @"\\" }, StringSplitOptions.None);

            string reg_key_root = "";
            int count = 0;

            // Example: if SOFTWARE exists but SOFTWARE\\Foo does not, the loop records
            // SOFTWARE\\Foo and stops. If every component exists, nothing is recorded and cleanup
            // leaves this key alone.
            foreach (string reg_key_component in str_components)
            {
                if(count == 0)
                {
                    reg_key_root += $"{reg_key_component}";
                } else
                {
                    reg_key_root += $@"\\{reg_key_component}";
                }

                using RegistryKey existing_key = Registry.LocalMachine.OpenSubKey(reg_key_root, false);
                if (existing_key is null)
                {
                    Trace.WriteLine($"The new root for this key is: {reg_key_root}. Adding it to post cleanup list","reg");
                    scarecrow_registry_cleanup_list.Add(reg_key_root);

                    break;
                }else
                {
                    count += 1;
                }


            }
            

            try
            {
                // The prefix is recorded before this call, so it stays in the cleanup list even if
                // CreateSubKey throws.
                Registry.LocalMachine.CreateSubKey(new_registry_key, true).Close();
                scarecrow_registry_entries.Add(new_registry_key);
                return true;
            } catch (Exception ex)
            {
                Trace.WriteLine($"Unable to create registry key {new_registry_key}:: {ex}", "error");
                return false;
            }

        }else
        {
            Trace.WriteLine($"{registry_root}:: Registry root type unknown", "error");
            return false;
        }
        
    }
    
    /// <summary>
    /// Deletes each recorded prefix tree, ignores individual failures, and always returns true.
    /// </summary>
    public bool delete_all_registry_keys()
    {
        foreach(string registry_key in scarecrow_registry_cleanup_list)
        {
            Trace.WriteLine($"Deleding tree starting with {registry_key}", "reg");
            delete_registry_key(@"HKEY_LOCAL_MACHINE", registry_key);
        }

        //This is odd to do this, since the cleanup list should always be a subset of the regkeys
        scarecrow_registry_entries.Clear();
        scarecrow_registry_cleanup_list.Clear();

        return true;
    }

    public List<string> get_running_registry_artifacts()
    {
        return scarecrow_registry_entries;
    }

    /// <summary>
    /// DeleteSubKeyTree removes the key with all its subkeys and values. Failures, such as a
    /// missing key, are logged and return false.
    /// </summary>
    private bool delete_registry_key(string registry_root, string registry_key)
    {
        if (registry_root == @"HKEY_LOCAL_MACHINE")
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(registry_key);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Unable to delete registry key:: {ex}", "error");
                return false;
            }
        }
        else
        {
            Trace.WriteLine("Delete_registry_key() Registry root unknow", "error");
            return false;
        }
    }

}
