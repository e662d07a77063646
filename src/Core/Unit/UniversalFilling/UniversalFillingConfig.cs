/*
 * Shape of a universal filling unit's JSON config. Setting.Data holds the primary and optional
 * reserve connection settings, and Meta.MappingTable holds the register layout used to read and
 * write the device.
 */
using System.ComponentModel.DataAnnotations;
using System.IO.Ports;
using Newtonsoft.Json;
using Sakura.Core.Common.Models;
using Sakura.Core.Entity.Common;

namespace Sakura.Core.Unit.UniversalFilling
{
    public class UniversalFillingConfig
    {
        public UniversalFillingSetting Setting { get; set; }

        public UniversalFillingMeta Meta { get; set; }
    }

    public class UniversalFillingSetting
    {
        public UniversalFillingSettingModel Data { get; set; }
    }

    public class UniversalFillingMeta
    {
        public UniversalFillingUnitMappingTable MappingTable { get; set; }
    }
}
