/*
 * Exercises Hide, Show, HideAll and ShowAll on the tree that the constructor builds from a freshly
 * loaded sample drive, along with node lookup and naming, and the protection state kept in the PCD
 * attribute. Hiding an entry also affects its shared twin and the user menus. V0_MenuMonitoring
 * ignores Hide but not HideAll. Apply(true) writes the flags and the protection value into the
 * kernel, and raises one save request that a new manager's Build reads back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ArchitectureLayer.Architecture;
using ATV71Personalisation;
using Drive.Helpers;
using HostStandIn;
using ParametersManager.Valorizations.Model;
using Xunit;

namespace Personalisation.Tests
{
    public class VisibilityTests
    {
        private readonly IKernel kernel = SampleDrive.Load();
        private readonly PersonalisationHMIDataManager manager;
        private readonly HMINode root;

        public VisibilityTests()
        {
            manager = new PersonalisationHMIDataManager(kernel);
            // Every test starts from the tree returned by Build, because xUnit runs this
            // constructor once per test.
            root = manager.Build();
        }

        private HMINode Node(string menu, string ident)
        {
            // The menu is looked up first because the same ident can sit in several menus, such as
            // ACC in V1_SimplyStart and V2_Settings.
            return root.FindHMI(menu).Find(ident);
        }

        private static IEnumerable<HMINode> Branch(HMINode node)
        {
            // Yields the node first and then all its descendants depth-first, so Skip(1) on the
            // result leaves out only the node itself.
            return new[] { node }.Concat(node.Nodes.Cast<HMINode>().SelectMany(Branch));
        }

        [Fact]
        public void HideHidesTheEntryItsTwinsAndTakesItOutOfTheUserMenusButLeavesAForbiddenMenu()
        {
            List<HMINode> userMenus = manager.BuildMyMenu();
            Assert.True(manager.Add(userMenus[0].Find("ACC").ParamStatusPty, 1));

            // Hiding ACC in one menu also hides its twin in V2_Settings and removes it from user
            // menu HMI_Conf0, leaving only HSP there.
            manager.Hide(Node("V1_SimplyStart", "ACC"));
            manager.Hide(root.FindHMI("V0_MenuMonitoring"));

            Assert.True(Node("V1_SimplyStart", "ACC").ParamStatusPty.IsHidden());
            Assert.True(Node("V2_Settings", "ACC").ParamStatusPty.IsHidden());
            Assert.False(Node("V1_SimplyStart", "HSP").ParamStatusPty.IsHidden());
            Assert.Equal(new[] { "HSP" }, manager.GetMyMenuList("HMI_Conf0").Select(d => d.GetIdentName()));
            Assert.False(root.FindHMI("V0_MenuMonitoring").ParamStatusPty.IsHidden());
        }

        [Fact]
        public void ShowShowsAMenuWithItsBranchOrAParameterAloneAndEveryAncestor()
        {
            manager.HideAll();

            // Showing one parameter also shows its parent menu, but its siblings such as DEC stay
            // hidden.
            manager.Show(Node("V1_SimplyStart", "HSP"));
            // Showing a menu shows its whole branch.
            manager.Show(root.FindHMI("V2_Settings"));

            Assert.False(Node("V1_SimplyStart", "HSP").ParamStatusPty.IsHidden());
            Assert.False(root.FindHMI("V1_SimplyStart").ParamStatusPty.IsHidden());
            Assert.True(Node("V1_SimplyStart", "DEC").ParamStatusPty.IsHidden());
            Assert.All(Branch(root.FindHMI("V2_Settings")), n => Assert.False(n.ParamStatusPty.IsHidden()));
            Assert.True(root.FindHMI("V0_MenuMonitoring").ParamStatusPty.IsHidden());
        }

        [Fact]
        public void HideAllReachesForbiddenMenusAndEmptiesTheUserMenusAndShowAllShowsAgain()
        {
            manager.BuildMyMenu();
            Assert.NotEmpty(manager.GetMyMenuList("HMI_Conf0"));

            manager.HideAll();

            // Every node except the root is hidden, and every user menu is emptied.
            Assert.All(Branch(root).Skip(1), n => Assert.True(n.ParamStatusPty.IsHidden()));
            Assert.All(manager.GetMyMenuList().Values, Assert.Empty);

            manager.ShowAll();

            // ShowAll clears the hidden flag on every node, the root included.
            Assert.All(Branch(root), n => Assert.False(n.ParamStatusPty.IsHidden()));
        }

        [Fact]
        public void NodesAreFoundAndNamedByTheirRecords()
        {
            HMINode acc = Node("V1_SimplyStart", "ACC");

            // A number lookup finds the HSP node. Under V1_SimplyStart the number 0 finds nothing.
            Assert.Same(Node("V1_SimplyStart", "HSP"), root.FindHMI(21));
            Assert.Null(root.FindHMI("V1_SimplyStart").FindHMI(0));
            Assert.Equal("V1_SimplyStart", root.FindHMI("V1_SimplyStart").ToString());
            // A search from the root returns the V1_SimplyStart ACC, not the V2_Settings one.
            Assert.Same(acc, root.Find("ACC"));
            // The path lists the groups above the node, from HmiMenu_Configuration down, each
            // ended by a backslash, and leaves out the node's own name.
            Assert.Equal("HmiMenu_Configuration\\V1_SimplyStart\\", HMINode.BuildCompletePathName(acc));
            Assert.Equal("ACC( Acceleration )", acc.Text);
            HMINode copy = (HMINode)acc.Clone();
            // A clone shares its status object with the original and reports itself as shared.
            Assert.Same(acc.ParamStatusPty, copy.ParamStatusPty);
            Assert.True(copy.IsShared());
        }

        [Fact]
        public void ProtectionStateFollowsThePcdAttribute()
        {
            // The sample PCD value maps to KeypadProtected.
            Assert.Equal(PersonalisationHMIDataManager.PCDState.KeypadProtected, manager.UpdatePCDStateFromAttribute());

            ParameterTool.GetAttribute("RAM", "PCD", "Value", kernel).ChangeFrom(this, 0x48);

            // CurrentPCDState follows the attribute change without another call to
            // UpdatePCDStateFromAttribute.
            Assert.Equal(PersonalisationHMIDataManager.PCDState.ModbusProtected | PersonalisationHMIDataManager.PCDState.CANopenProtected, manager.CurrentPCDState);
        }

        [Fact]
        public void ApplyWritesTheHiddenFlagsAndTheProtectionStateThenAsksTheHostToSave()
        {
            manager.Hide(Node("V1_SimplyStart", "DEC"));
            manager.Show(Node("V1_SimplyStart", "ITH"));
            // ITH starts hidden in the sample, so this test flips one flag each way and also
            // changes the protection state.
            manager.CurrentPCDState = PersonalisationHMIDataManager.PCDState.CommunicationProtected;

            manager.Apply(true);

            // The hidden flag is written twice: on the RAM parameter and on its "_Protect" entry
            // in HMI_PROTECTED_PARAMETERS.
            Assert.Equal(true, ParameterTool.GetAttribute("RAM", "DEC", "Protection", kernel).AsObject());
            Assert.Equal(true, ParameterTool.GetAttribute("HMI_PROTECTED_PARAMETERS", "DEC_Protect", "Protection", kernel).AsObject());
            Assert.Equal(false, ParameterTool.GetAttribute("HMI_PROTECTED_PARAMETERS", "ITH_Protect", "Protection", kernel).AsObject());
            // The protection state is written to PCD as a ushort.
            Assert.Equal((ushort)0x200, ParameterTool.GetAttribute("RAM", "PCD", "Value", kernel).AsObject());
            // Apply(true) sends exactly one host event, a SaveRequest whose XML carries
            // saveNow="True", and the device model is saved once.
            KeyValuePair<string, string> saveRequest = ((ServicesManager)kernel.ServicesManager).Events.Single();
            Assert.Equal("SaveRequest", saveRequest.Key);
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(saveRequest.Value);
            Assert.Equal("True", xml.DocumentElement.GetAttribute("saveNow"));
            Assert.Equal(1, ((Model)ParameterTool.GetParameterManager(kernel).GetModel(ParameterTool.DeviceModelId)).SaveCount);

            // A new manager's Build reads the written flags back from the kernel.
            HMINode reloaded = new PersonalisationHMIDataManager(kernel).Build();
            Assert.True(reloaded.FindHMI("V1_SimplyStart").Find("DEC").ParamStatusPty.IsHidden());
            Assert.False(reloaded.FindHMI("V1_SimplyStart").Find("ITH").ParamStatusPty.IsHidden());
        }
    }
}
