/*
 * Stand-in of the host: a small sample drive, built in code, that the stand-in host loads for the
 * example and the tests. It registers the parameters manager and the drive's parameter brick
 * where the host keeps them, and fills the data model with the keypad menus, the three user
 * menus, one stored user-menu entry and one stored personalised parameter.
 */
using ArchitectureLayer.Architecture;
using Drive.Helpers;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;
using Ps2ParametersManager;

namespace HostStandIn
{
    public static class SampleDrive
    {
        /// <summary>Where the host keeps the drive's parameter brick, formatted with the domain id.</summary>
        public const string DeviceBrickPath = "{0}#DEV#Drive#DeviceModule.CD.ParameterModel";

        // Mnemo, HmiIndex, TreePosition, mbAddress, raw Value, Scale, ShortLabel, LongLabel, UnitLabel, hidden
        private static readonly object[][] Parameters =
        {
            new object[] { "RFR", 20, 1, 3202, 0, 0.1, "Out freq", "Output frequency", "Hz", false },
            new object[] { "HSP", 21, 1, 3104, 500, 0.1, "High spd", "High speed", "Hz", false },
            new object[] { "ACC", 22, 2, 9001, 30, 0.1, "Accel", "Acceleration", "s", false },
            new object[] { "DEC", 23, 3, 9002, 30, 0.1, "Decel", "Deceleration", "s", false },
            new object[] { "ITH", 24, 4, 9622, 80, 0.1, "Mot therm", "Motor thermal current", "A", true },
            new object[] { "LSP", 25, 5, 3105, 0, 0.1, "Low spd", "Low speed", "Hz", false },
            new object[] { "ALGR", 26, 9, 2711, 0, 1.0, "Alarm grp", "Alarm groups", "", false },
            new object[] { "LAC", 27, 1, 64006, 1, 1.0, "Access", "Access level", "", false },
        };

        public static Kernel Load()
        {
            Kernel kernel = new Kernel("Drive1");
            Model model = new Model();
            ParametersManagerBrick parametersManager = new ParametersManagerBrick();
            parametersManager.AddModel(ParameterTool.DeviceModelId, model);
            kernel.ElementsProvider.Register(string.Format(ParameterTool.ParametersManagerPath, kernel.DomainId), parametersManager);
            kernel.ElementsProvider.Register(string.Format(DeviceBrickPath, kernel.DomainId), new Ps2ParametersManagerBrick());

            Configuration ram = model.AddConfiguration("RAM");
            Configuration protectedParameters = model.AddConfiguration("HMI_PROTECTED_PARAMETERS");
            Configuration[] confs = { model.AddConfiguration("Conf0"), model.AddConfiguration("Conf1"), model.AddConfiguration("Conf2") };
            foreach (object[] row in Parameters)
            {
                string id = (string)row[0];
                Parameter param = ram.Add(id);
                param.Add("Mnemo", id);
                param.Add("Protection", row[9]);
                param.Add("HmiIndex", (ushort)(int)row[1]);
                param.Add("TreePosition", (ushort)(int)row[2]);
                param.Add("mbAddress", (ushort)(int)row[3]);
                param.Add("Value", row[4]).SetProperty("Scale", row[5]);
                param.Add("ShortLabel", row[6]);
                param.Add("LongLabel", row[7]);
                param.Add("UnitLabel", row[8]);
                protectedParameters.Add(id + "_Protect").Add("Protection", row[9]);
                foreach (Configuration conf in confs)
                    conf.Add(id).Add("Value", row[4]);
            }
            ram.Add("PCD").Add("Value", (ushort)0x02);

            for (int n = 0; n < 3; n++)
            {
                Configuration display = model.AddConfiguration("UmasDisplay.Conf" + n);
                display.AddAttribute("UserMenu.nbItems", (ushort)(n == 0 ? 1 : 0));
                for (int i = 0; i < 15; i++)
                {
                    bool stored = i == 0;
                    display.AddAttribute("UserMenu.Item" + i, (ushort)(stored && n == 0 ? 21 : 0));
                    display.AddAttribute("CustomParam.ADL" + i, (ushort)(stored ? 3104 : 0));
                    display.AddAttribute("CustomParam.Label" + i, stored ? "Motor spd\0\0" : "");
                    display.AddAttribute("CustomParam.Unit" + i, "");
                    display.AddAttribute("CustomParam.Divider" + i, (ushort)1);
                    display.AddAttribute("CustomParam.Multiplier" + i, (ushort)(stored ? 30 : 1));
                    display.AddAttribute("CustomParam.Offset" + i, (ushort)0);
                    display.AddAttribute("CustomParam.TextConfigured" + i, (byte)(stored ? 128 + 14 : 0));
                }
                model.AddGroup("ParametersListDataSources.TVMenu." + n + "MyMenu", null);
            }

            Group menus = model.AddGroup("HmiMenu_Configuration", null);
            AddMenu(model, menus, "V2_Settings", "Settings", "SEt", 2, ram, "LSP", "ACC", "ALGR");
            AddMenu(model, menus, "V0_MenuMonitoring", "Monitoring", "MOn", 0, ram, "RFR");
            AddMenu(model, menus, "V3_AccessLevel", "Access level", "LAC", 3, ram, "LAC");
            AddMenu(model, menus, "V1_SimplyStart", "Simply start", "SIM", 1, ram, "ITH", "ACC", "HSP", "DEC");
            AddMenu(model, menus, "HMI_Diagnostics", "Diagnostics", "dIA", 4, ram);

            Group userMenus = model.AddGroup("HMI_UserMenuGroup", null);
            for (int n = 0; n < 3; n++)
                AddMenu(model, userMenus, "HMI_Conf" + n, "User menu " + n, "USr" + n, n, ram, "HSP", "LSP", "ACC", "DEC", "ITH");
            return kernel;
        }

        private static void AddMenu(Model model, Group parent, string id, string name, string menuCode, int position, IConfiguration ram, params string[] parameters)
        {
            Group menu = model.AddGroup(id, parent);
            menu.AddAttribute("GroupName", name).SetProperty("MenuCode", menuCode);
            menu.AddAttribute("TreePosition", (ushort)position);
            foreach (string parameter in parameters)
                menu.AddParameter(ram.GetParameter(parameter), parameter);
        }
    }
}
