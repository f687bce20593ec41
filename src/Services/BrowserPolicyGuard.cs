/*
 * Holds the outcome of a browser policy check, and reads and writes string values under
 * HKEY_LOCAL_MACHINE in the 64-bit registry view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using KatipBrowser.Models;
using Microsoft.Win32;

namespace KatipBrowser.Services
{
    public sealed class BrowserPolicyResult
    {
        public bool IsElevated { get; set; }
        public bool ChromePolicyPresent { get; set; }
        public bool EdgePolicyPresent { get; set; }
        public bool FirefoxPolicyPresent { get; set; }
        public int AddedValueCount { get; set; }
        public bool PolicyRefreshSucceeded { get; set; }
        public int? PolicyRefreshExitCode { get; set; }
        public DateTimeOffset CheckedAtUtc { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// True only when the process is elevated, all three browser policies are present and the
        /// policy refresh succeeded; AddedValueCount and ErrorMessage do not affect it.
        /// </summary>
        public bool BlockPolicySucceeded =>
            IsElevated && ChromePolicyPresent && EdgePolicyPresent &&
            FirefoxPolicyPresent && PolicyRefreshSucceeded;
    }

    public sealed class WindowsBrowserPolicyStore : IBrowserPolicyStore
    {
        public IReadOnlyDictionary<string, string> Read(string path)
        {
            using var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);
            using var key=root.OpenSubKey(path);
            // A missing key yields an empty dictionary; values that are not REG_SZ stay in the
            // result as names mapped to null.
            return key?.GetValueNames().ToDictionary(
                       n => n,
                       n => key.GetValueKind(n) == RegistryValueKind.String
                           ? key.GetValue(n) as string : null!)
                   ?? new Dictionary<string,string>();
        }

        public void Write(string path,string name,string value)
        {
            using var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);
            using var key=root.CreateSubKey(path,true)
                ?? throw new System.IO.IOException("Registry anahtarı oluşturulamadı.");
            // Refuses to overwrite: if the name already exists, even when written by another
            // process, it throws IOException and leaves the stored value as is. Writing under
            // LocalMachine normally needs administrative rights.
            if(key.GetValueNames().Contains(name))
                throw new System.IO.IOException("Policy alanı başka bir işlem tarafından dolduruldu; mevcut kayıt korunuyor.");
            key.SetValue(name,value,RegistryValueKind.String);
            key.Flush();
        }
    }
}
