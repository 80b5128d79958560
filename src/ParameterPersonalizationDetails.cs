/*
 * One personalised parameter slot as the manager loads, edits and writes it: the parameter and
 * its address, the label and unit shown instead of its own, the scaling (value x multiplier /
 * divider + offset), the offset as shown and as stored, and whether the user validated it.
 */
using ParametersManager.Valorizations.Parameters;

namespace ATV71Personalisation
{
    public enum UnitType
    {
        Default,
        Standard,
        Customized
    }

    public class ParameterPersonalizationDetails
    {
        public uint ParamAddress { get; set; }
        public string ParamId { get; set; }
        public IParameter Parameter { get; set; }
        public string CustomizedPrmLabel { get; set; }
        public string CustomizedPrmUint { get; set; }
        public string UnitCfg { get; set; }
        public UnitType UnitType { get; set; }
        public ushort Divider { get; set; }
        public ushort Multiplier { get; set; }
        public double Offset { get; set; }
        public ushort OffsetRawValue { get; set; }
        public bool IsValidated { get; set; }
        public double ParameterCurrentValue { get; set; }
        public double ParamResultValue { get; set; }
    }
}
