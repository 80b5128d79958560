/*
 * Stand-in of the host: the helper that finds the drive's configurations, groups, parameters and
 * attributes through the kernel, and the drive's parameter brick that turns a raw value into the
 * value the keypad shows. Written for this project from the library's calls, not the host's own
 * code.
 */
using System;
using System.Globalization;
using ArchitectureLayer.Architecture;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;

namespace Drive.Helpers
{
    public static class ParameterTool
    {
        /// <summary>Where the host keeps its parameters manager, formatted with the domain id.</summary>
        public const string ParametersManagerPath = "{0}#ParametersManager";
        /// <summary>The id under which the host keeps the drive's data model.</summary>
        public const string DeviceModelId = "DeviceParameters";

        public static ParametersManagerBrick GetParameterManager(IKernel kernel)
        {
            return (ParametersManagerBrick)kernel.ElementsProvider.GetElement(string.Format(ParametersManagerPath, kernel.DomainId));
        }

        private static Model DeviceModel(ParametersManagerBrick brick)
        {
            return (Model)brick.GetModel(DeviceModelId);
        }

        public static IConfiguration GetConfiguration(string name, IKernel kernel)
        {
            return DeviceModel(GetParameterManager(kernel)).GetConfiguration(name);
        }

        public static IGroup GetGroup(string id, IKernel kernel)
        {
            return DeviceModel(GetParameterManager(kernel)).GetGroup(id);
        }

        public static IParameter GetParameter(string configuration, string id, IKernel kernel)
        {
            return GetParameter(configuration, id, GetParameterManager(kernel));
        }

        public static IParameter GetParameter(string configuration, string id, ParametersManagerBrick brick)
        {
            IConfiguration conf = DeviceModel(brick).GetConfiguration(configuration);
            return conf == null ? null : conf.GetParameter(id);
        }

        public static IAttribute GetAttribute(string configuration, string parameter, string attribute, IKernel kernel)
        {
            IParameter param = GetParameter(configuration, parameter, kernel);
            return param == null ? null : param.GetAttribute(attribute);
        }

        public static void SaveDataModel(IKernel kernel)
        {
            DeviceModel(GetParameterManager(kernel)).SaveCount++;
        }
    }
}

namespace Ps2ParametersManager
{
    public class Ps2ParametersManagerBrick : IBrick
    {
        /// <summary>
        /// The raw value times the "Scale" property of the value attribute (1 where it has none).
        /// </summary>
        public string TransformRealValueToDisplayedValue(IAttribute valueAttribute, string realValue)
        {
            IExtendedAttribute extended = valueAttribute as IExtendedAttribute;
            IAttribute scale = extended == null ? null : extended.GetProperty("Scale");
            double raw = double.Parse(realValue, CultureInfo.CurrentCulture);
            return (raw * (scale == null ? 1 : Convert.ToDouble(scale.AsObject()))).ToString(CultureInfo.CurrentCulture);
        }
    }
}
