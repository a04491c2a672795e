/*
 * Pairs a package name with its version; both stay null until assigned.
 */
using System;

namespace Talritra.DeviceManager.Interface.Model
{
    public class NanoFrameworkPackage
    {
        public string Name { get; set; }
        public Version Version { get; set; }
    }
}
