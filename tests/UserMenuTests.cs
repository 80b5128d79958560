/*
 * Tests the per-display user menus on a freshly loaded sample drive. BuildMyMenu reads each
 * "UmasDisplay.ConfN" configuration into a list the tests read back with GetMyMenuList. Add,
 * Remove, SwapMyMenuElement and RemoveAll then edit those lists. Apply writes them back, and a
 * second manager reloads what was written.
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
    public class UserMenuTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test loads its own sample drive and
        /// edits made by one test never reach another.
        /// </summary>
        private readonly IKernel kernel = SampleDrive.Load();

        /// <summary>
        /// Writes one attribute of the display configuration for user menu conf, for example
        /// SetDisplay(2, "UserMenu.nbItems", 1) changes UmasDisplay.Conf2.
        /// </summary>
        private void SetDisplay(int conf, string attribute, int value)
        {
            ParameterTool.GetConfiguration("UmasDisplay.Conf" + conf, kernel).GetAttribute(attribute).ChangeFrom(this, value);
        }

        private static IEnumerable<string> Entries(PersonalisationHMIDataManager manager, string menu)
        {
            // Each entry becomes its menu position followed by its ident, so "1ACC" means ACC at
            // position 1.
            return manager.GetMyMenuList(menu).Select(d => d.GetMyMenuPos() + d.GetIdentName());
        }

        [Fact]
        public void BuildMyMenuLoadsEachUserMenuFromItsDisplayConfiguration()
        {
            // Conf0 gets two items but only Item1 is set to 22. Item0 keeps its sample value,
            // which loads as HSP, and 22 loads as ACC. Conf2 gets one item, 25, which loads as
            // LSP.
            SetDisplay(0, "UserMenu.nbItems", 2);
            SetDisplay(0, "UserMenu.Item1", 22);
            SetDisplay(2, "UserMenu.nbItems", 1);
            SetDisplay(2, "UserMenu.Item0", 25);
            PersonalisationHMIDataManager manager = new PersonalisationHMIDataManager(kernel);

            List<HMINode> trees = manager.BuildMyMenu();

            // There is one tree per display configuration, named HMI_Conf0 to HMI_Conf2 and
            // returned in that order.
            Assert.Equal(new[] { "HMI_Conf0", "HMI_Conf1", "HMI_Conf2" }, trees.Select(t => t.ParamStatusPty.GetHMIIdentName()));
            Assert.Equal(new[] { "0HSP", "1ACC" }, Entries(manager, "HMI_Conf0"));
            Assert.Empty(manager.GetMyMenuList("HMI_Conf1"));
            Assert.Equal(new[] { "0LSP" }, Entries(manager, "HMI_Conf2"));
        }

        [Fact]
        public void AddRefusesAMenuADuplicateAndASixteenthEntry()
        {
            PersonalisationHMIDataManager manager = new PersonalisationHMIDataManager(kernel);
            HMINode tree = manager.BuildMyMenu()[0];

            // The menu node itself is refused, and so is HSP because it is already in the list.
            // ACC at position 1 is accepted.
            Assert.False(manager.Add(tree.ParamStatusPty, 1));
            Assert.False(manager.Add(tree.Find("HSP").ParamStatusPty, 1));
            Assert.True(manager.Add(tree.Find("ACC").ParamStatusPty, 1));
            Assert.Equal(new[] { "0HSP", "1ACC" }, Entries(manager, "HMI_Conf0"));

            // Thirteen blank entries bring the list from 2 to 15, which the manager counts as
            // full, so a sixteenth entry at position 15 is refused.
            manager.GetMyMenuList("HMI_Conf0").AddRange(Enumerable.Range(0, 13).Select(i => new HMIData()));
            Assert.True(manager.IsMyMenuListFull("HMI_Conf0"));
            Assert.False(manager.Add(tree.Find("DEC").ParamStatusPty, 15));
        }

        [Fact]
        public void RemoveRenumbersSwapExchangesAndRemoveAllEmpties()
        {
            PersonalisationHMIDataManager manager = new PersonalisationHMIDataManager(kernel);
            HMINode tree = manager.BuildMyMenu()[0];
            // Each Add appends at the current Count, giving 0HSP, 1ACC, 2DEC and 3LSP.
            foreach (string ident in new[] { "ACC", "DEC", "LSP" })
                manager.Add(tree.Find(ident).ParamStatusPty, manager.GetMyMenuList("HMI_Conf0").Count);

            // Indexes 2 and 0 are given out of order. DEC and HSP are removed and the two entries
            // left are renumbered 0 and 1.
            manager.Remove(new List<int> { 2, 0 }, "HMI_Conf0");
            Assert.Equal(new[] { "0ACC", "1LSP" }, Entries(manager, "HMI_Conf0"));

            Assert.True(manager.SwapMyMenuElement(0, 1, "HMI_Conf0"));
            Assert.Equal(new[] { "0LSP", "1ACC" }, Entries(manager, "HMI_Conf0"));
            // Index 2 is past the two-entry list, so the swap is refused.
            Assert.False(manager.SwapMyMenuElement(0, 2, "HMI_Conf0"));

            HMIData lsp = manager.GetMyMenuList("HMI_Conf0")[0];
            manager.RemoveAll();
            Assert.All(manager.GetMyMenuList().Values, Assert.Empty);
            // An entry taken out by RemoveAll has its position reset to -1.
            Assert.Equal(-1, lsp.GetMyMenuPos());
        }

        [Fact]
        public void ApplyWritesTheUserMenusThatANewManagerLoadsAgain()
        {
            // Conf0 keeps its item count, so this value in Item1 is not loaded, and after Apply it
            // reads back as 0.
            SetDisplay(0, "UserMenu.Item1", 99);
            PersonalisationHMIDataManager manager = new PersonalisationHMIDataManager(kernel);
            manager.Build();
            // Index 1 is the HMI_Conf1 tree, whose list starts empty in the sample.
            HMINode tree = manager.BuildMyMenu()[1];
            manager.Add(tree.Find("ACC").ParamStatusPty, 0);
            manager.Add(tree.Find("DEC").ParamStatusPty, 1);

            manager.Apply(false);

            IConfiguration display = ParameterTool.GetConfiguration("UmasDisplay.Conf1", kernel);
            // ACC and DEC are written as 22 and 23, the count becomes 2 and the next unused slot
            // reads 0.
            Assert.Equal(new[] { "2", "22", "23", "0" }, new[] { "nbItems", "Item0", "Item1", "Item2" }.Select(a => display.GetAttribute("UserMenu." + a).AsString()));
            Assert.Equal("0", ParameterTool.GetConfiguration("UmasDisplay.Conf0", kernel).GetAttribute("UserMenu.Item1").AsString());
            IConfiguration conf1 = ParameterTool.GetConfiguration("Conf1", kernel);
            // Apply also fills the TVMenu "1MyMenu" group with Conf1's ACC and DEC parameters, in
            // menu order.
            Assert.Equal(new[] { conf1.GetParameter("ACC"), conf1.GetParameter("DEC") }, ParameterTool.GetGroup("ParametersListDataSources.TVMenu.1MyMenu", kernel).GetParameters());

            // A new manager on the same kernel reads only what Apply wrote, so the three lists
            // show the round trip.
            PersonalisationHMIDataManager reloaded = new PersonalisationHMIDataManager(kernel);
            reloaded.BuildMyMenu();
            Assert.Equal(new[] { "0HSP" }, Entries(reloaded, "HMI_Conf0"));
            Assert.Equal(new[] { "0ACC", "1DEC" }, Entries(reloaded, "HMI_Conf1"));
            Assert.Empty(reloaded.GetMyMenuList("HMI_Conf2"));
        }
    }
}
