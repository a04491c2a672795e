/*
 * Plain data holder for one device, with settable, unvalidated properties; unset strings and
 * versions stay null and BaudRate stays 0.
 */
using System;

namespace Talritra.DeviceManager.Interface.Model
{
    public class Device
    {
        public string TargetName { get; set; }
        public string ComPort { get; set; }
        public Version AppVersion { get; set; }
        public Version UpdatableTo { get; set; }
        public int BaudRate { get; set; }
        public string ChipName { get; set; }
        public string ChipType { get; set; }
    }
}
