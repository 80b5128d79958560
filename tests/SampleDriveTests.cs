/*
 * Checks the HMI tree that PersonalisationHMIDataManager.Build makes from the sample drive: which
 * menus and parameters appear, which are left out, which entries are shared and which start
 * hidden. The assembly attribute turns off xUnit's parallel running of test collections, so the
 * test classes in this assembly run one after another.
 */
using System.Linq;
using ArchitectureLayer.Architecture;
using ATV71Personalisation;
using Drive.Helpers;
using HostStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Personalisation.Tests
{
    public class SampleDriveTests
    {
        [Fact]
        public void BuildGivesTheVisibilityTreeOfTheSampleDrive()
        {
            // The manager reads everything from this kernel, so the assertions below depend on the
            // sample data that SampleDrive.Load provides.
            IKernel kernel = SampleDrive.Load();
            PersonalisationHMIDataManager manager = new PersonalisationHMIDataManager(kernel);

            HMINode root = manager.Build();

            // Top-level menus are compared by HMI ident name and in order, so a reordered or extra
            // menu fails the test.
            Assert.Equal(new[] { "V0_MenuMonitoring", "V1_SimplyStart", "V2_Settings" }, root.Nodes.Cast<HMINode>().Select(n => n.ParamStatusPty.GetHMIIdentName()));
            HMINode simplyStart = root.FindHMI("V1_SimplyStart");
            Assert.Equal(new[] { "HSP", "ACC", "DEC", "ITH" }, simplyStart.Nodes.Cast<HMINode>().Select(n => n.ParamStatusPty.GetIdentName()));
            // LAC, the V3_AccessLevel menu and ALGR are all absent from the first build, although
            // V3_AccessLevel appears once LSP is added to it below.
            Assert.Null(root.FindHMI("LAC"));
            Assert.Null(root.FindHMI("V3_AccessLevel"));
            Assert.Null(root.FindHMI("ALGR"));
            // SharedList holds two ACC entries, which matches ACC sitting in both V1_SimplyStart
            // and V2_Settings.
            Assert.Equal(new[] { "ACC", "ACC" }, manager.SharedList.Select(n => n.ParamStatusPty.GetIdentName()));
            Assert.True(root.FindHMI("ITH").ParamStatusPty.IsHidden());
            Assert.False(root.FindHMI("HSP").ParamStatusPty.IsHidden());
            // Build leaves the kernel group untouched: HMI_Diagnostics is still its last subgroup
            // even though the tree has no top-level node for it.
            Assert.Equal("HMI_Diagnostics", ParameterTool.GetGroup("HmiMenu_Configuration", kernel).GetSubgroups().Last().Id);

            // A menu that holds another entry beside LAC stays, without LAC.
            ParameterTool.GetGroup("V3_AccessLevel", kernel).AddParameter(ParameterTool.GetConfiguration("RAM", kernel).GetParameter("LSP"), "LSP");
            // Calling Build again on the same manager picks up the group change made in the
            // kernel.
            root = manager.Build();
            Assert.Equal(new[] { "LSP" }, root.FindHMI("V3_AccessLevel").Nodes.Cast<HMINode>().Select(n => n.ParamStatusPty.GetIdentName()));
        }
    }
}
