/*
 * Settable, unchecked properties describing one firmware entry; unset strings and versions stay
 * null.
 */
using System;

namespace Talritra.DeviceManager.Interface.Model
{
    public class FirmwareInfo
    {
        public string TargetName { get; set; }
        public Version NanoFrameworkVersion { get; set; }
        public Version AppVersion { get; set; }
        public string FileName { get; set; }
        public string DownloadUrl { get; set; }
    }
}
