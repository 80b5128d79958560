/*
 * Tests the personalised parameter slots of PersonalisationHMIDataManager against the sample
 * drive: loading the stored slots from the display configurations, mapping them to RAM parameters,
 * adding and removing entries, and writing them back. Every test builds its manager on a freshly
 * loaded kernel, and most build the parameters tab tree first. The tests then check the manager's
 * dictionary, keyed by address as text, and its list of HMIData, or the CustomParam attributes of
 * the three displays. The sample drive starts with one stored slot: HSP at address 3104, with
 * multiplier 30 and label "Motor spd".
 */
using System.Collections.Generic;
using System.Linq;
using ArchitectureLayer.Architecture;
using ATV71Personalisation;
using Drive.Helpers;
using HostStandIn;
using ParametersManager.Valorizations.Configurations;
using Xunit;

namespace Personalisation.Tests
{
    public class PersonalisedParameterTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own sample drive, and
        /// slot edits don't carry over between tests.
        /// </summary>
        private readonly IKernel kernel = SampleDrive.Load();

        private IConfiguration Display(int conf)
        {
            return ParameterTool.GetConfiguration("UmasDisplay.Conf" + conf, kernel);
        }

        private string Slot(int conf, string attribute, int index)
        {
            return Display(conf).GetAttribute("CustomParam." + attribute + index).AsString();
        }

        /// <summary>
        /// Takes name/value pairs and writes them to slot index of Conf0 only. The stub converts
        /// each value to the attribute's stored type, so 65386 and 10 become ushort and 64 a byte.
        /// </summary>
        private void SetSlot(int index, params object[] attributesAndValues)
        {
            for (int i = 0; i < attributesAndValues.Length; i += 2)
                Display(0).GetAttribute("CustomParam." + attributesAndValues[i] + index).ChangeFrom(this, attributesAndValues[i + 1]);
        }

        [Fact]
        public void TheConstructorLoadsTheStoredSlotsWithTheirOffsetsAndUnits()
        {
            // Only Conf0 is changed here, yet the manager is expected to load these slots. Slot 3
            // keeps TextConfigured 0.
            SetSlot(1, "ADL", 9001, "Label", "Ramp\0\0", "Unit", "sec", "Divider", 10, "Offset", 65386, "TextConfigured", 64);
            SetSlot(2, "ADL", 9002, "Unit", "x", "Offset", 250, "TextConfigured", 128 + 99);
            SetSlot(3, "ADL", 3105, "Unit", "y");

            Dictionary<string, ParameterPersonalizationDetails> slots = new PersonalisationHMIDataManager(kernel).PersonalizedParamDico;

            // Keys come in slot order, and slot 0 is the sample's stored HSP entry.
            Assert.Equal(new[] { "3104", "9001", "9002", "3105" }, slots.Keys);
            // Trailing NULs are dropped from the stored label "Motor spd\0\0", and the empty
            // stored unit is expected as rpm with TextConfigured 128 + 14.
            Assert.Equal(new object[] { "Motor spd", "rpm", UnitType.Standard, (ushort)30, 0.0 }, new object[] { slots["3104"].CustomizedPrmLabel, slots["3104"].CustomizedPrmUint, slots["3104"].UnitType, slots["3104"].Multiplier, slots["3104"].Offset });
            // Read as a signed 16-bit number, 65386 is -150, which is expected as -1.5. Likewise,
            // 250 in slot 2 is expected as 2.5.
            Assert.Equal(new object[] { "Ramp", "sec", UnitType.Customized, (ushort)10, -1.5 }, new object[] { slots["9001"].CustomizedPrmLabel, slots["9001"].CustomizedPrmUint, slots["9001"].UnitType, slots["9001"].Divider, slots["9001"].Offset });
            // With TextConfigured 128 + 99, slot 2's stored unit "x" is expected to come back
            // empty.
            Assert.Equal(new object[] { "", UnitType.Standard, 2.5 }, new object[] { slots["9002"].CustomizedPrmUint, slots["9002"].UnitType, slots["9002"].Offset });
            Assert.Equal(UnitType.Default, slots["3105"].UnitType);
        }

        [Fact]
        public void BuildParametersTabTreeViewMenuMapsEachStoredSlotToItsParameter()
        {
            PersonalisationHMIDataManager manager = new PersonalisationHMIDataManager(kernel);

            HMINode tree = manager.BuildParametersTabTreeViewMenu();

            ParameterPersonalizationDetails hsp = manager.PersonalizedParamDico["3104"];
            Assert.Equal("HSP", hsp.ParamId);
            Assert.Same(ParameterTool.GetParameter("RAM", "HSP", kernel), hsp.Parameter);
            // 50 is HSP's raw 500 times its Scale of 0.1. The result, 1500, is 50 x 30 / 1 + 0.
            // Precision 9 absorbs the floating error of 500 x 0.1.
            Assert.Equal(50, hsp.ParameterCurrentValue, 9);
            Assert.Equal(1500, hsp.ParamResultValue, 9);
            // HMIData equality compares HMI identifiers, so this holds without the two records
            // being the same object.
            Assert.Equal(tree.Find("HSP").ParamStatusPty, manager.ListOfPersonalizedParam.Single());
            Assert.Equal("HSP", manager.GetPersonalizedParam(0).GetIdentName());
        }

        [Fact]
        public void AddToParameterTabTargetZoneAddsAnUnvalidatedEntryAndRefusesMenusDuplicatesAndASixteenth()
        {
            PersonalisationHMIDataManager manager = new PersonalisationHMIDataManager(kernel);
            HMINode tree = manager.BuildParametersTabTreeViewMenu();
            // At this point only the stored slot exists, and it counts as validated.
            Assert.True(manager.IsAllPersonalizedParametersAreValidated());

            Assert.True(manager.AddToParameterTabTargetZone(tree.FindHMI("V1_SimplyStart").Find("ACC").ParamStatusPty, 1));
            // ACC from Settings is refused because ACC was already added from Simply start. On the
            // next line, the menu node itself is refused.
            Assert.False(manager.AddToParameterTabTargetZone(tree.FindHMI("V2_Settings").Find("ACC").ParamStatusPty, 2));
            Assert.False(manager.AddToParameterTabTargetZone(tree.FindHMI("V1_SimplyStart").ParamStatusPty, 2));

            ParameterPersonalizationDetails acc = manager.PersonalizedParamDico["9001"];
            // The new slot takes ACC's short label and unit, with scaling 1/1/0, and stays
            // unvalidated. Its value, 3, is raw 30 x 0.1.
            Assert.Equal(new object[] { "Accel", "s", (ushort)1, (ushort)1, 0.0, false }, new object[] { acc.CustomizedPrmLabel, acc.CustomizedPrmUint, acc.Divider, acc.Multiplier, acc.Offset, acc.IsValidated });
            Assert.Equal(3, acc.ParameterCurrentValue, 9);
            Assert.Equal("ACC", manager.GetPersonalizedParam(1).GetIdentName());
            Assert.False(manager.IsAllPersonalizedParametersAreValidated());

            // 1 stored + ACC + 13 blank entries gives 15, the number of CustomParam slots per
            // display in the sample, so a sixteenth entry is refused.
            manager.ListOfPersonalizedParam.AddRange(Enumerable.Range(0, 13).Select(i => new HMIData()));
            Assert.True(manager.IsPersonalizedParamListFull());
            Assert.False(manager.AddToParameterTabTargetZone(tree.Find("DEC").ParamStatusPty, 15));
        }

        [Fact]
        public void RemoveFromParameterTabTargetZoneClearsTheSlotInEveryDisplayAndRenumbers()
        {
            PersonalisationHMIDataManager manager = new PersonalisationHMIDataManager(kernel);
            HMINode tree = manager.BuildParametersTabTreeViewMenu();
            manager.AddToParameterTabTargetZone(tree.Find("ACC").ParamStatusPty, 1);

            // Index 0 is the stored HSP slot.
            manager.RemoveFromParameterTabTargetZone(new List<int> { 0 });

            Assert.Equal(new[] { "9001" }, manager.PersonalizedParamDico.Keys);
            Assert.Equal("ACC", manager.GetPersonalizedParam(0).GetIdentName());
            // ACC moves to index 0, but slot 0 in each display is only cleared (ADL 0, empty
            // label, multiplier back from 30 to 1), not rewritten with ACC.
            for (int conf = 0; conf < 3; conf++)
                Assert.Equal(new[] { "0", "", "1" }, new[] { Slot(conf, "ADL", 0), Slot(conf, "Label", 0), Slot(conf, "Multiplier", 0) });
        }

        [Fact]
        public void UpdatePersonalizedParametersWritesTheValidatedSlotsThatANewManagerLoadsAgain()
        {
            PersonalisationHMIDataManager manager = new PersonalisationHMIDataManager(kernel);
            HMINode tree = manager.BuildParametersTabTreeViewMenu();
            // Each row holds a mnemonic, an address key, a label, a unit and an offset. Adding at
            // the list's end gives positions 1, 2 and 3 after HSP.
            string[][] edits = { new[] { "ACC", "9001", "Accel", "s", "-1.5" }, new[] { "DEC", "9002", "Ramp down", "min", "2.5" }, new[] { "LSP", "3105", "Low", "rev", "0" } };
            foreach (string[] edit in edits)
            {
                manager.AddToParameterTabTargetZone(tree.Find(edit[0]).ParamStatusPty, manager.ListOfPersonalizedParam.Count);
                ParameterPersonalizationDetails slot = manager.PersonalizedParamDico[edit[1]];
                slot.CustomizedPrmLabel = edit[2];
                slot.CustomizedPrmUint = edit[3];
                slot.Offset = double.Parse(edit[4], System.Globalization.CultureInfo.InvariantCulture);
                slot.IsValidated = true;
            }

            manager.UpdatePersonalizedParameters();

            string[] attributes = { "ADL", "Label", "Unit", "Offset", "TextConfigured" };
            // Each assert reads a different display, so the writes must reach all three. HSP's
            // slot is rewritten with its label trimmed and unit rpm.
            Assert.Equal(new[] { "3104", "Motor spd", "rpm", "0", "142" }, attributes.Select(a => Slot(2, a, 0)));
            // -1.5 is stored as 65386 and 2.5 as 250. ACC's label is expected empty, since its
            // edited text equals its own short label "Accel". TextConfigured values 0, 151 and 64
            // pair with the unit types Default, Standard and Customized on reload.
            Assert.Equal(new[] { "9001", "", "s", "65386", "0" }, attributes.Select(a => Slot(0, a, 1)));
            Assert.Equal(new[] { "9002", "Ramp down", "min", "250", "151" }, attributes.Select(a => Slot(1, a, 2)));
            Assert.Equal(new[] { "3105", "Low", "rev", "0", "64" }, attributes.Select(a => Slot(0, a, 3)));

            Dictionary<string, ParameterPersonalizationDetails> reloaded = new PersonalisationHMIDataManager(kernel).PersonalizedParamDico;
            Assert.Equal(new object[] { -1.5, UnitType.Default }, new object[] { reloaded["9001"].Offset, reloaded["9001"].UnitType });
            Assert.Equal(new object[] { 2.5, UnitType.Standard, "min" }, new object[] { reloaded["9002"].Offset, reloaded["9002"].UnitType, reloaded["9002"].CustomizedPrmUint });
            Assert.Equal(UnitType.Customized, reloaded["3105"].UnitType);

            // After this, slot 1's address reads 0 in each display, and a new manager loads no
            // slots.
            manager.UpdatePersonalizedParametersOnRemoveAll();
            Assert.All(Enumerable.Range(0, 3), conf => Assert.Equal("0", Slot(conf, "ADL", 1)));
            Assert.Empty(new PersonalisationHMIDataManager(kernel).PersonalizedParamDico);
        }
    }
}
