/*
 * Manages how a drive's HMI menus and parameters are personalised, working from parameter groups
 * and configurations reached through the kernel. The constructor builds two stores. One is a set
 * of three user-menu lists keyed "HMI_Conf0" to "HMI_Conf2". The other is a dictionary of scaling
 * details for up to 15 personalised parameters, keyed by decimal address and read from
 * UmasDisplay.Conf0. Build, BuildParametersTabTreeViewMenu and BuildMyMenu turn groups into
 * HMINode trees through the recursive FieldGroupNode and then Sort. While doing so they fill
 * m_LeafList, m_SharedList and menuList, which later Hide and Show calls rely on. Editing methods
 * change the in-memory lists and node flags; Apply and UpdatePersonalizedParameters write them
 * back to configuration attributes. Apply uses the PCD attribute, which only Build looks up, so
 * Build has to run first.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.Xml;
using System.Reflection;
using System.Drawing;
using System.Runtime.CompilerServices;
using ArchitectureLayer.Architecture;
using System.Text.RegularExpressions;
using ParametersManager.Architecture;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;
using ParameterValue = System.String;
using System.Globalization;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Attributes;
using Drive.Helpers;
using Ps2ParametersManager;

namespace ATV71Personalisation
{
    using System.Collections.Generic;
    using BrickDependencyPair = System.Collections.Generic.KeyValuePair<ArchitectureLayer.Architecture.IBrick, System.Collections.Generic.List<System.Type>>;

    /// <summary>
    /// Holds the state behind the personalisation screens: the visibility tree, the parameters-tab
    /// tree, the three user-menu lists and the personalised-parameter list together with its
    /// address-keyed details.
    /// </summary>
    public class PersonalisationHMIDataManager
    {
        #region Field

        /// <summary>
        /// Root of the user-menu tree; Build resets it to null and nothing in this class assigns it
        /// a new tree.
        /// </summary>
        private HMINode m_RootMyMenu;
        /// <summary>
        /// Root of the visibility tree returned by Build, used later by Apply, HideAll and ShowAll.
        /// </summary>
        private HMINode m_RootVisibilityNode;
        /// <summary>
        /// Root of the most recent parameters-tab or user-menu tree; BuildMyMenu overwrites it once
        /// for each subgroup.
        /// </summary>
        private HMINode m_RootParameters;

        /// <summary>
        /// Items of the first user menu, also reachable through myMenuDico under "HMI_Conf0"; the
        /// list index is kept equal to each item's stored menu position.
        /// </summary>
        private List<HMIData> m_0MyMenuList;
        private List<HMIData> m_1MyMenuList;
        private List<HMIData> m_2MyMenuList;
        /// <summary>
        /// Maps each user-menu key to its live item list; every lookup by ParentName or parentTag
        /// must use one of the three keys added in the constructor.
        /// </summary>
        private Dictionary<string, List<HMIData>> myMenuDico;
        /// <summary>
        /// Maps each user-menu key to the name of the configuration that holds its item slots.
        /// </summary>
        private Dictionary<string, string> myMenuGroupConf;

        /// <summary>
        /// Leaf nodes that share an ident name with at least one other leaf; CheckSharedElement
        /// adds each node at most once.
        /// </summary>
        private List<HMINode> m_SharedList;
        /// <summary>
        /// Every parameter leaf created while building trees, searched by CheckSharedElement to
        /// find nodes with the same ident name.
        /// </summary>
        private List<HMINode> m_LeafList;
        /// <summary>
        /// Ids of the parents of RAM parameters that carry the hidden attribute; FieldGroupNode
        /// only puts in the tree the parameters whose RAM counterpart appears here.
        /// </summary>
        private List<string> ProtectedParameters = new List<string>();
        /// <summary>
        /// Menu-item nodes found by Sort; only Build clears it, so sorting other trees adds to the
        /// same list.
        /// </summary>
        private List<HMINode> menuList = new List<HMINode>();

        private string Value = "Value";
        private string UnitLabel = "UnitLabel";
        private string ShortLabel = "ShortLabel";
        private string GpBasedUnit = "GpBasedUnit";
        private string UnitId = "UnitId";
        private string unitsConfig = "UNITS";

        /// <summary>
        /// Kernel used for every ParameterTool lookup and for service notifications.
        /// </summary>
        IKernel kernel;
        /// <summary>
        /// RAM "PCD" Value attribute; it is set in Build and is null before that.
        /// </summary>
        IAttribute pcdValAttribute;
        ParametersManagerBrick pmBrick;
        private IModel deviceModel;
        private IConfiguration personalisedConfiguration0;
        private IConfiguration personalisedConfiguration1;
        private IConfiguration personalisedConfiguration2;
        private List<IConfiguration> personalisedConfList;
        /// <summary>
        /// PCD flags the UI edits and Apply writes to the device; UpdatePCDStateFromAttribute
        /// overwrites it with the device value.
        /// </summary>
        private PCDState m_PcdState;
        private int unitCfgValueForDefaultUnit;

        private const string _DEVICEPM_MODEL_ID = "DeviceParameters";
        /// <summary>
        /// Prefix of the attribute names for the personalisation slots; the slot index 0 to 14 is
        /// appended, so slot 3 becomes "CustomParam.ADL3".
        /// </summary>
        const string ParamAddress = "CustomParam.ADL";
        const string Multiplier = "CustomParam.Multiplier";
        const string Divider = "CustomParam.Divider";
        const string Offset = "CustomParam.Offset";
        const string CustomizedPrmLabel = "CustomParam.Label";
        const string CustomizedPrmUint = "CustomParam.Unit";
        /// <summary>
        /// Per-slot unit configuration code: 0 for the parameter's own unit, 64 for custom text,
        /// and 128 plus an index into standardUnits for a standard unit.
        /// </summary>
        const string UnitCfg = "CustomParam.TextConfigured";
        /// <summary>
        /// Suffix that turns an ident name into the id of its protected copy, so "X" becomes
        /// "X_Protect".
        /// </summary>
        const string UnderScoreProtect = "_Protect";
        /// <summary>
        /// Number of personalisation slots in each configuration; it also caps
        /// ListOfPersonalizedParam and the number of slots UpdatePersonalizedParameters writes.
        /// </summary>
        const int NumberOfParametersThatCanBePersonalized = 15;
        public const string PARAMETERS_MANAGER_SERVICES_ID = "ParametersManagerServices";
        /// <summary>
        /// Element path with the kernel's DomainId put in at {0}, used to resolve Atv71PmBrick.
        /// </summary>
        public const string DEVICE_PM_BRICK_PATH = "{0}#DEV#Drive#DeviceModule.CD.ParameterModel";

        /// <summary>
        /// Offset attribute of the first slot read by the constructor; UpdatePersonalizedParameters
        /// converts a display offset only when this is not null.
        /// </summary>
        public IAttribute OffSetRawValAttr { get; set; }
        public Ps2ParametersManagerBrick Atv71PmBrick { get; set; }
        /// <summary>
        /// Personalisation details keyed by the parameter address as a decimal string, such as "4"
        /// for address 4; the same text keys are used everywhere the dictionary is looked up.
        /// </summary>
        public Dictionary<string, ParameterPersonalizationDetails> PersonalizedParamDico { get; set; }
        public IList<IGroup> PersonalizedParamsGroupList { get; set; }
        #endregion

        #region Properties

        /// <summary>
        /// PCD flags waiting to be applied; Apply casts them to ushort and writes them to the
        /// device attribute.
        /// </summary>
        public PCDState CurrentPCDState
        {
            get { return m_PcdState; }
            set { m_PcdState = value; }
        }

        public TreeView TreeHMIVisibility { get; set; }

        public List<HMINode> SharedList
        {
            get { return m_SharedList; }
            set { m_SharedList = value; }
        }

        public List<HMINode> MenuList
        {
            get { return menuList; }
        }

        public ParametersManagerBrick PMBrick
        {
            get { return pmBrick; }
        }

        /// <summary>
        /// Parameters shown in the personalised-parameters tab; each stored menu position is kept
        /// equal to the list index by UpdateParameterMenuPositionForParameterTab after removals.
        /// </summary>
        public List<HMIData> ListOfPersonalizedParam { get; set; }
        #endregion

        /// <summary>
        /// Index table for standard unit codes: code 128 plus the index picks a unit, so 138 is
        /// index 10, "Hz", and the 28 entries cover codes 128 to 155.
        /// </summary>
        public readonly List<string> standardUnits = new List<string>() { "", "%", "mA", "A", "mOhm", "Ohm", "V", "W", "kW", "kWh", "Hz", "kHz", "bar", "mbar", "rpm", "krpm", "mm", "m", "m3", "ms", "m/s", "m3/s", "s", "min", "h", "Nm", "kg", "unit" };
        public readonly List<string> keyCharacters = new List<string>() { " ", ".", ",", ":", ";", "!", "?", "%", "/", "=", "+", "-", "_", "(", ")", "#", "\"", "&" };
        /// <summary>
        /// Unit code 64, stored when the unit is free text not found in standardUnits.
        /// </summary>
        private int unitCfgValueUnitCustomized = (1 << 6);
        /// <summary>
        /// Unit code 128, the base added to a standardUnits index.
        /// </summary>
        private int unitCfgValueUnitInStandardUnitList = (1 << 7);
        private int unitCfgValueBitMapUnits = (3 << 6);
        /// <summary>
        /// Id of the root group of the tree FieldGroupNode is building; every node in that tree
        /// copies it into ParentName.
        /// </summary>
        private string parentNode = string.Empty;

        #region Constructor

        /// <summary>
        /// Sets up the three user-menu lists, then collects protected parameter ids from RAM. Next
        /// it reads the 15 personalisation slots from UmasDisplay.Conf0 into PersonalizedParamDico,
        /// and last it resolves the parameters manager bricks and the device model.
        /// </summary>
        public PersonalisationHMIDataManager(IKernel kernel)
        {
            myMenuDico = new Dictionary<string, List<HMIData>>();
            myMenuGroupConf = new Dictionary<string, string>();
            m_0MyMenuList = new List<HMIData>();
            m_1MyMenuList = new List<HMIData>();
            m_2MyMenuList = new List<HMIData>();
            // The keys here must match myMenuGroupConf and the ParentName values FieldGroupNode
            // records, because each user-menu method finds its list by these strings.
            myMenuDico.Add("HMI_Conf0", m_0MyMenuList);
            myMenuDico.Add("HMI_Conf1", m_1MyMenuList);
            myMenuDico.Add("HMI_Conf2", m_2MyMenuList);
            myMenuGroupConf.Add("HMI_Conf0", "UmasDisplay.Conf0");
            myMenuGroupConf.Add("HMI_Conf1", "UmasDisplay.Conf1");
            myMenuGroupConf.Add("HMI_Conf2", "UmasDisplay.Conf2");
            m_SharedList = new List<HMINode>();
            m_LeafList = new List<HMINode>();
            ListOfPersonalizedParam = new List<HMIData>();
            PersonalizedParamDico = new Dictionary<string, ParameterPersonalizationDetails>();
            PersonalizedParamsGroupList = new List<IGroup>();

            this.kernel = kernel;

            IConfiguration ramConfiguration = ParameterTool.GetConfiguration("RAM", kernel);

            // Each RAM parameter that has the hidden attribute adds its attribute's Parent.Id
            // once; duplicates are skipped, so the list stays a set.
            foreach (IParameter param in ramConfiguration.GetParameters())
            {
                IAttribute attr = param.GetAttribute(PersonalisationCte.GetAttributeHidden());
                if (attr != null)
                {
                    string parentIdNode = attr.Parent.Id;
                    if (!ProtectedParameters.Contains(parentIdNode))
                    {
                        ProtectedParameters.Add(parentIdNode);
                    }
                }
            }

            personalisedConfList = new List<IConfiguration>();


            ParameterPersonalizationDetails personalisedParam = null;
            string address = null;
            // The three configurations stay in Conf0, Conf1, Conf2 order in personalisedConfList,
            // which the removal methods loop over.
            personalisedConfiguration0 = ParameterTool.GetConfiguration("UmasDisplay.Conf0", kernel);
            personalisedConfiguration1 = ParameterTool.GetConfiguration("UmasDisplay.Conf1", kernel);
            personalisedConfiguration2 = ParameterTool.GetConfiguration("UmasDisplay.Conf2", kernel);
            personalisedConfList.Add(personalisedConfiguration0);
            personalisedConfList.Add(personalisedConfiguration1);
            personalisedConfList.Add(personalisedConfiguration2);
            // Only Conf0 is read; UpdatePersonalizedParameters writes the same values to all three
            // configurations, so Conf0 stands for all of them.
            for (int index = 0; index < NumberOfParametersThatCanBePersonalized; index++)
            {
                personalisedParam = new ParameterPersonalizationDetails();
                if (personalisedConfiguration0 != null)
                {
                    uint paramAddress = 0;
                    string value = (personalisedConfiguration0.GetAttribute(ParamAddress + index)).AsString();
                    // paramAddress restarts at 0 each pass, so a slot whose address does not parse
                    // keeps 0 and fails the paramAddress > 0 test below, even though address still
                    // holds the previous slot's text.
                    if (uint.TryParse(value, out paramAddress))
                    {
                        personalisedParam.ParamAddress = paramAddress;
                        address = paramAddress.ToString();
                    }

                    string labelValue = (personalisedConfiguration0.GetAttribute(CustomizedPrmLabel + index)).AsString();
                    // Labels are padded with NUL characters, which Trim removes so the text
                    // compares equal to plain strings.
                    personalisedParam.CustomizedPrmLabel = labelValue.Trim(new Char[] { '\0' });

                    ushort divider = Convert.ToUInt16(((personalisedConfiguration0.GetAttribute(Divider + index)).AsObject()));
                    personalisedParam.Divider = divider;

                    ushort multiplier = Convert.ToUInt16(((personalisedConfiguration0.GetAttribute(Multiplier + index)).AsObject()));
                    personalisedParam.Multiplier = multiplier;

                    IAttribute offsetAttribute = personalisedConfiguration0.GetAttribute(Offset + index);
                    // Only the first slot's offset attribute is kept; later slots do not replace
                    // it.
                    if (OffSetRawValAttr == null)
                    {
                        OffSetRawValAttr = offsetAttribute;
                    }

                    // The raw offset is a 16-bit value in hundredths; 150 gives 1.5 and 65436
                    // gives -1, while a value the converter does not handle gives an empty string,
                    // which TryParse leaves as 0.
                    double offsetRawValue = Convert.ToDouble(offsetAttribute.AsObject());
                    double offsetValue = 0;
                    string realDisplayedOffset = TransferRealOffsetToDisplay(offsetRawValue);
                    double.TryParse(realDisplayedOffset, NumberStyles.Any, CultureInfo.InvariantCulture, out offsetValue);
                    personalisedParam.Offset = offsetValue;

                    string unitCfg = (personalisedConfiguration0.GetAttribute(UnitCfg + index)).AsString();
                    personalisedParam.UnitCfg = unitCfg;

                    short unitCfgValue = 0;
                    // A unit code that does not parse becomes 0 and so ends in the Default branch.
                    short.TryParse(unitCfg, out unitCfgValue);

                    String unit = (personalisedConfiguration0.GetAttribute(CustomizedPrmUint + index)).AsString();
                    personalisedParam.CustomizedPrmUint = unit.Trim(new Char[] { '\0' });

                    // Code 64 marks custom text, so the trimmed text read above is kept.
                    if (unitCfgValue == unitCfgValueUnitCustomized) // 64
                    {
                        personalisedParam.CustomizedPrmUint = unit.Trim(new Char[] { '\0' });
                        personalisedParam.UnitType = UnitType.Customized;
                    }
                    else if (unitCfgValue >= unitCfgValueUnitInStandardUnitList)
                    {
                        int valueInStdUnitListForUnit = unitCfgValue - unitCfgValueUnitInStandardUnitList;
                        if (valueInStdUnitListForUnit < standardUnits.Count)
                        {
                            string unitVal = standardUnits[valueInStdUnitListForUnit];
                            personalisedParam.CustomizedPrmUint = unitVal;
                        }
                        else
                        {
                            personalisedParam.CustomizedPrmUint = String.Empty;
                        }
                        personalisedParam.UnitType = UnitType.Standard;
                    }
                    else
                    {
                        personalisedParam.UnitType = UnitType.Default;
                    }

                    // Details read back from the device count as validated, unlike entries added
                    // in the UI.
                    personalisedParam.IsValidated = true;
                    // When two slots hold the same address, only the first one is kept.
                    if (!string.IsNullOrEmpty(address) && paramAddress > 0 && !PersonalizedParamDico.ContainsKey(address))
                    {
                        PersonalizedParamDico.Add(address, personalisedParam);
                    }
                }
            }

            // InitializeDeviceModel reads pmBrick, so the brick must be resolved first.
            InitializeParameterManagerBrick();
            InitializeDeviceModel();
        }
        #endregion

        #region Parameter Manager Implementation

        private void InitializeParameterManagerBrick()
        {
            pmBrick = ParameterTool.GetParameterManager(kernel);
            // The element is cast straight to Ps2ParametersManagerBrick, so an element of another
            // type throws InvalidCastException.
            Atv71PmBrick = (Ps2ParametersManagerBrick)kernel.ElementsProvider.GetElement(string.Format(DEVICE_PM_BRICK_PATH, kernel.DomainId));            
        }

        private void InitializeDeviceModel()
        {
            deviceModel = pmBrick.GetModel(_DEVICEPM_MODEL_ID);
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Empties the node lists, the three user-menu lists and the personalised list. The keys of
        /// myMenuDico, PersonalizedParamDico and menuList are left as they are.
        /// </summary>
        public void Clear()
        {
            m_SharedList.Clear();
            m_LeafList.Clear();
            m_0MyMenuList.Clear();
            m_1MyMenuList.Clear();
            m_2MyMenuList.Clear();
            ListOfPersonalizedParam.Clear();
        }

        public void InitMyMenuParamList()
        {
            FieldParamListFromMyMenuList();
        }

        /// <summary>
        /// Writes each in-memory user menu to its configuration, first clearing all 15 item slots,
        /// then setting nbItems and one HMI index per position. It also rebuilds the matching menu
        /// group from the parameters of configuration "Conf0" to "Conf2".
        /// </summary>
        public void FieldParamListFromMyMenuList()
        {
            int iIndex = 0;
            foreach (KeyValuePair<string, List<HMIData>> pair in myMenuDico)
            {
                // iIndex goes up even when the group is missing, so menu N always pairs with group
                // N and configuration "ConfN".
                IGroup grp = ParameterTool.GetGroup(PersonalisationCte.GetGroupTVMenuMyMenu(iIndex), kernel);
                if (grp != null)
                {
                    IConfiguration userMenuConf = ParameterTool.GetConfiguration(myMenuGroupConf[pair.Key], kernel);
                    IConfiguration configConf = ParameterTool.GetConfiguration("Conf" + iIndex, kernel);
                    IAttribute attribute = null;
                    grp.Clear();
                    // Resetting all 15 slots first keeps indexes from an earlier, longer menu from
                    // staying past the new nbItems.
                    for (int idx = 0; idx < NumberOfParametersThatCanBePersonalized; idx++)
                    {
                        attribute = userMenuConf.GetAttribute("UserMenu.Item" + idx);
                        attribute.ChangeFrom(this, 0);
                    }

                    if (userMenuConf != null)
                    {
                        IAttribute nbItems = userMenuConf.GetAttribute("UserMenu.nbItems");
                        nbItems.ChangeFrom(this, pair.Value.Count);

                        // Position idx in the list becomes slot "UserMenu.Item" + idx, so the list
                        // order is the order on the device.
                        for (int idx = 0; idx < pair.Value.Count; idx++)
                        {
                            HMIData item = pair.Value[idx];
                            attribute = userMenuConf.GetAttribute("UserMenu.Item" + idx);
                            attribute.ChangeFrom(this, item.HmiIndex);

                            IParameter param = configConf.GetParameter(item.GetHMIIdentName());
                            // Parameters not found in the ConfN configuration are left out of the
                            // group, but their HMI index is still written above.
                            if (param != null)
                                grp.AddParameter(param, item.GetHMIIdentName());
                        }
                    }
                }
                iIndex++;
            }
        }

        /// <summary>
        /// Builds the visibility tree from "HmiMenu_Configuration", leaving out diagnostics and the
        /// LAC and ALGR entries. It sorts the tree and fetches the PCD attribute that Apply and
        /// UpdatePCDStateFromAttribute need.
        /// </summary>
        public HMINode Build()
        {
            // Sort fills menuList and FieldGroupNode fills m_SharedList, so both are emptied
            // before a rebuild to avoid duplicates.
            m_SharedList.Clear();
            menuList.Clear();
            // Get the group containing the information about the Menu structure.
            IGroup grpHMIMenu = ParameterTool.GetGroup("HmiMenu_Configuration", kernel);
            // In this group contained the diagnostic menu. We don't want to show it by this way.
            grpHMIMenu.RemoveSubGroup("HMI_Diagnostics");

            if (grpHMIMenu != null)
            {
                if (m_RootMyMenu != null)
                {
                    m_RootMyMenu = null;
                }

                if (m_RootVisibilityNode != null)
                {
                    m_RootVisibilityNode = null;
                }

                // Passing a null parent makes the group the root and sets parentNode to its id.
                m_RootVisibilityNode = FieldGroupNode(grpHMIMenu, null);

                // Remove the LAC password from the list since it is not usefull for Customer to show it and there is no way to not show it.
                HMINode LACNode = m_RootVisibilityNode.FindHMI("LAC");
                // The text is cleared before Remove so nothing is left showing the entry.
                LACNode.Text = string.Empty;
                // Delete Parent node in case it has only one child who is LAC
                if (LACNode.Parent.Nodes.Count == 1)
                    LACNode.Parent.Remove();
                LACNode.Remove();

                // Remove the ALGR password from the list since it is not usefull for Customer to show it and there is no way to not show it.
                HMINode ALGRNode = m_RootVisibilityNode.FindHMI("ALGR");
                ALGRNode.Text = string.Empty;
                ALGRNode.Remove();

                // Sorting after the removals orders only the nodes that remain, and fills menuList
                // with the menu nodes still in the tree.
                Sort(m_RootVisibilityNode);
                // CheckSharedElement filled m_LeafList during this build; it is emptied once
                // sharing has been worked out, so the next build starts with no leaves.
                m_LeafList.Clear();
                pcdValAttribute = ParameterTool.GetAttribute("RAM",
                                                            "PCD",
                                                            "Value",
                                                            kernel);

                // Add Diagnostics HMI Group at the end of the group 
                IGroup diagGrp = ParameterTool.GetGroup("HMI_Diagnostics", kernel);
                // The diagnostics group removed earlier is added back so the configuration group
                // is whole again, now at the end of its subgroup list.
                grpHMIMenu.AddSubGroup(diagGrp);
                return m_RootVisibilityNode;
            }
            return null;
        }

        /// <summary>
        /// Reads the device PCD value into m_PcdState and subscribes once to changes, so later
        /// device changes refresh the state. It returns None when Build has not run yet.
        /// </summary>
        public PCDState UpdatePCDStateFromAttribute()
        {
            PCDState myPCDState = PCDState.None;
            if (pcdValAttribute != null)
            {
                // The unboxing cast needs the attribute to hold a UInt16; 0x202, for example,
                // becomes KeypadProtected | CommunicationProtected.
                UInt16 pcdValue = (UInt16)pcdValAttribute.AsObject();
                myPCDState = (PCDState)pcdValue;
                // Removing the handler before adding it keeps exactly one subscription however
                // many times this runs.
                pcdValAttribute.ValueChanged -= new IAttributeValueChangedHandler(pcdValAttribute_ValueChanged);
                pcdValAttribute.ValueChanged += new IAttributeValueChangedHandler(pcdValAttribute_ValueChanged);
            }

            m_PcdState = myPCDState;
            return myPCDState;
        }

        /// <summary>
        /// Each device change overwrites m_PcdState, including any edited value that has not been
        /// applied yet.
        /// </summary>
        void pcdValAttribute_ValueChanged(object sender, IAttribute attribute)
        {
            UpdatePCDStateFromAttribute();
        }

        /// <summary>
        /// Builds the parameters-tab tree from the same menu group as Build, but keeps the
        /// diagnostics group. It links personalised details to the nodes before sorting.
        /// </summary>
        public HMINode BuildParametersTabTreeViewMenu()
        {
            // Get the group containing the information about the Menu structure.
            IGroup grpHMIMenu = ParameterTool.GetGroup("HmiMenu_Configuration", kernel);

            if (grpHMIMenu != null)
            {
                if (m_RootParameters != null)
                {
                    m_RootParameters = null;
                }

                m_RootParameters = FieldGroupNode(grpHMIMenu, null);
                // This fills ListOfPersonalizedParam in tree order and computes each result value,
                // so it runs before Sort changes the order.
                MapPersonalizedParameterAddressToParameters(m_RootParameters);
                Sort(m_RootParameters);
                return m_RootParameters;
            }
            return null;
        }

        /// <summary>
        /// Builds one tree for each subgroup of "HMI_UserMenuGroup", then fills the three user-menu
        /// lists from each configuration's nbItems and item slots. It finds each stored HMI index
        /// in the tree at the same position.
        /// </summary>
        public List<HMINode> BuildMyMenu()
        {
            // Get the group containing the information about the Menu structure.
            IGroup grpHMIMyMenu = ParameterTool.GetGroup("HMI_UserMenuGroup", kernel);
            List<HMINode> rootNodeMyMenus = new List<HMINode>();

            foreach (IGroup originalRootNode in grpHMIMyMenu.GetSubgroups())
            {
                if (originalRootNode != null)
                {
                    if (m_RootParameters != null)
                    {
                        m_RootParameters = null;
                    }

                    m_RootParameters = FieldGroupNode(originalRootNode, null);
                    // The root's ParentName becomes the subgroup id, and FieldGroupNode copied
                    // that same id into every node, so myMenuDico lookups below need subgroup ids
                    // equal to the "HMI_Conf" keys.
                    m_RootParameters.ParamStatusPty.ParentName = originalRootNode.Id;
                    rootNodeMyMenus.Add(m_RootParameters);
                }
            }

            int index = 0;
            // The configuration at index N is matched with the Nth subgroup tree, so the subgroups
            // must come in the same order as the entries in myMenuGroupConf.
            foreach (var topMenuItemNode in myMenuGroupConf)
            {

                IConfiguration conf = ParameterTool.GetConfiguration(topMenuItemNode.Value, kernel);
                IAttribute attr = null;

                if (conf != null)
                {
                    IAttribute attrNbMenuItems = conf.GetAttribute("UserMenu.nbItems");
                    // nbItems is unboxed as ushort, so it must hold that exact type.
                    ushort nbRealMenuItems = (ushort)attrNbMenuItems.AsObject();
                    // menuIndex only goes up for items found in the tree, so positions stay 0, 1,
                    // 2 even when a stored index has no node.
                    int menuIndex = 0;
                    for (int i = 0; i < nbRealMenuItems; i++)
                    {
                        HMINode Node = null;
                        attr = conf.GetAttribute("UserMenu.Item" + i);
                        if ((Node = rootNodeMyMenus[index].FindHMI((ushort)attr.AsObject())) != null)
                        {
                            HMIData par = Node.ParamStatusPty;
                            par.AddInMyMenu(menuIndex++);
                            // Items are appended and not replaced; the lists are emptied by Clear,
                            // not here.
                            myMenuDico[Node.ParamStatusPty.ParentName].Add(par);
                        }
                    }
                }
                index++;
            }

            // Only the last tree built in the loop, still held in m_RootParameters, is sorted
            // here.
            Sort(m_RootParameters);
            return rootNodeMyMenus;

        }

        /// <summary>
        /// Walks the tree depth first and, for each parameter node whose address is in
        /// PersonalizedParamDico, stores its id, displayed current value and parameter. The first
        /// time a node is seen it is added to ListOfPersonalizedParam and its scaled result is
        /// computed.
        /// </summary>
        private void MapPersonalizedParameterAddressToParameters(HMINode m_RootParameters)
        {
            HMINode rootHMINode = null;
            double value;

            for (int i = 0; i < m_RootParameters.Nodes.Count; i++)
            {
                rootHMINode = (HMINode)m_RootParameters.Nodes[i];

                if (!rootHMINode.ParamStatusPty.IsMenuItem && rootHMINode.ParamStatusPty.GetParameterAddress() > 0)
                {
                    uint Naddress = rootHMINode.ParamStatusPty.GetParameterAddress();
                    if (Naddress > 0 && PersonalizedParamDico.ContainsKey(Naddress.ToString()))
                    {
                        PersonalizedParamDico[Naddress.ToString()].ParamId = rootHMINode.ParamStatusPty.GetIdentName();
                        IAttribute attribute = rootHMINode.ParamStatusPty.GetValuAttribute();
                        string valueToDisplay = Atv71PmBrick.TransformRealValueToDisplayedValue(attribute, rootHMINode.ParamStatusPty.GetParameterCurrentValue(kernel).ToString());
                        // If the displayed value does not parse as a double, the stored current
                        // value is left as it was.
                        if (double.TryParse(valueToDisplay, out value))
                        {
                            PersonalizedParamDico[Naddress.ToString()].ParameterCurrentValue = value;
                        }
                        PersonalizedParamDico[Naddress.ToString()].Parameter = rootHMINode.ParamStatusPty.Param;

                        // The Contains check keeps a node from being added or scaled twice when
                        // the tree is walked again.
                        if (!ListOfPersonalizedParam.Contains(rootHMINode.ParamStatusPty))
                        {
                            ListOfPersonalizedParam.Add(rootHMINode.ParamStatusPty);
                            // Positions follow the order nodes are found, 0 for the first,
                            // matching their index in the list.
                            rootHMINode.ParamStatusPty.UpdateParameterMenuPositionOnAdd(ListOfPersonalizedParam.Count - 1);
                            ParameterPersonalizationDetails personalisedParam = PersonalizedParamDico[Naddress.ToString()];
                            ushort divider = personalisedParam.Divider;
                            ushort multiplier = personalisedParam.Multiplier;
                            double offset = personalisedParam.Offset;
                            double paramCurrentValue = personalisedParam.ParameterCurrentValue;

                            // The math is done in double: current 50, multiplier 3, divider 2,
                            // offset 1.5 gives 76.5, and a divider of 0 yields Infinity or NaN
                            // rather than an exception.
                            double valueResult = paramCurrentValue * multiplier / divider + offset;
                            personalisedParam.ParamResultValue = valueResult;
                        }
                    }
                }

                MapPersonalizedParameterAddressToParameters(rootHMINode);
            }
        }

        /// <summary>
        /// Sorts each node's children by GetTreePosition with a stable insertion sort, rebuilds the
        /// child collection, then recurses. Along the way it records every menu-item node that has
        /// a parent in menuList.
        /// </summary>
        private void Sort(HMINode Parent)
        {
            List<HMINode> SortedNodesList = new List<HMINode>();
            HMINode CurrentNode = null;

            // We want wo select only the VisibilityAttribut node
            // That means root nodes which are not attribute node
            if (Parent.ParamStatusPty.IsMenuItem && Parent.Parent != null)
            {
                menuList.Add(Parent);
            }

            for (int i = 0; i < Parent.Nodes.Count; i++)
            {
                CurrentNode = Parent.Nodes[i] as HMINode;
                int iPosNode = -1;
                for (int j = 0; j < SortedNodesList.Count; j++)
                {
                    // A node goes before the first entry with a strictly greater position, so
                    // equal positions keep their original order; 3, 1, 3, 2 becomes 1, 2, 3, 3.
                    if (CurrentNode.GetTreePosition() < SortedNodesList[j].GetTreePosition())
                    {
                        iPosNode = j;
                        break;
                    }
                }

                if (iPosNode != -1)
                {
                    SortedNodesList.Insert(iPosNode, CurrentNode);
                }
                else
                {
                    SortedNodesList.Add(CurrentNode);
                }
            }

            // Children are removed and added back in sorted order because the node collection is
            // changed in place.
            Parent.Nodes.Clear();

            for (int i = 0; i < SortedNodesList.Count; i++)
            {
                Parent.Nodes.Add(SortedNodesList[i]);
            }

            for (int i = 0; i < Parent.Nodes.Count; i++)
            {
                Sort(Parent.Nodes[i] as HMINode);
            }
        }
        #endregion

        /// <summary>
        /// Saves visibility flags, writes the user menus, writes the PCD flags and then asks for a
        /// save. Both the visibility tree from Build and the PCD attribute are needed, so Build
        /// must have run first.
        /// </summary>
        public void Apply(bool personalizationDone)
        {
            SaveNodeVisibilityStatus(m_RootVisibilityNode);
            FieldParamListFromMyMenuList();
            ushort newPCDValue = (ushort)CurrentPCDState;

            // Stop listening to PCD changes
            pcdValAttribute.ValueChanged -= new IAttributeValueChangedHandler(pcdValAttribute_ValueChanged);
            // Change the PCD attribute
            pcdValAttribute.ChangeFrom(this, newPCDValue);

            // The save request goes out after every attribute change above, so the saved data
            // includes them.
            NotifyToFDTSaveRequest(personalizationDone);
            // Memorize the parameters before closing the FDT
            ParameterTool.SaveDataModel(kernel);
        }

        /// <summary>
        ///  Notify from FDT to FDTContainer saving request
        /// </summary>
        protected void NotifyToFDTSaveRequest(object saveNow)
        {
            // The object must box a bool; true produces the XML <SaveRequest saveNow="True" />,
            // because bool.ToString gives "True" or "False".
            bool saveNowValue = (bool)saveNow;


            XmlDocument xmlDoc = new XmlDocument();
            XmlElement xmlSaveRequest = xmlDoc.CreateElement("SaveRequest");
            xmlSaveRequest.SetAttribute("saveNow", saveNowValue.ToString());
            xmlDoc.AppendChild(xmlSaveRequest);

            IServicesManager servicesManager = kernel.ServicesManager;
            servicesManager.NotifyEvent("SaveRequest", xmlDoc.InnerXml);
        }

        public void Cancel()
        {

        }

        /// <summary>
        /// Creates a node for the group and attaches it to Parent, or makes it the root when Parent
        /// is null. It adds child nodes for the group's allowed parameters and recurses into
        /// subgroups. It returns the root, which for a top-level call is the new node.
        /// </summary>
        public HMINode FieldGroupNode(IGroup NodeGrp, HMINode Parent)
        {
            HMINode retval = new HMINode(NodeGrp.Id);
            retval.ParamStatusPty.Group = NodeGrp;
            if (Parent != null)
            {
                Parent.Nodes.Add(retval);
            }
            else
            {
                Parent = retval;
                // parentNode is set only at the root, so every node in one tree gets the root
                // group's id as ParentName.
                parentNode = NodeGrp.Id;
            }

            IExtendedAttribute attrMenuCode = null;
            // If we are in a group used to show a group item in a menu
            if ((attrMenuCode = NodeGrp.GetAttribute(PersonalisationCte.GetAttributeGroupMenuIdent())) != null)
            {
                string menuCode = string.Empty;
                IAttribute attrMenucodeName = attrMenuCode.GetProperty("MenuCode");
                if (attrMenucodeName != null)
                {
                    menuCode = attrMenucodeName.AsString();
                }

                // Create the node
                retval.Text = menuCode + "( " + ((IAttribute)attrMenuCode).AsString() + " )";
                retval.NodeFont = new Font(SystemFonts.DefaultFont.FontFamily, SystemFonts.DefaultFont.Size, FontStyle.Bold);
                retval.ParamStatusPty.IsMenuItem = true;
                // Tag holds the node's own HMIData so UI code can reach it from the tree node.
                retval.Tag = retval.ParamStatusPty;
                retval.ParamStatusPty.ParentName = parentNode;
            }

            // Add the parameters childs
            IList<IParameter> paramList = null;
            if ((paramList = NodeGrp.GetParameters()) != null)
            {
                foreach (IParameter param in paramList)
                {
                    IExtendedAttribute attrIdentHMI = null;
                    bool insert = false;
                    HMINode nodeParam = new HMINode("Default");
                    ushort hmIndex = 0;
                    if ((attrIdentHMI = param.GetAttribute(PersonalisationCte.GetAttributeIdentHMI())) != null)
                    {
                        // The RAM parameter named by the ident HMI attribute decides whether the
                        // parameter may be shown, by checking its id against ProtectedParameters.
                        IParameter paramFromConf1 = ParameterTool.GetParameter(PersonalisationCte.GetConfigurationRAM(), ((IAttribute)attrIdentHMI).AsString(), kernel);

                        IAttribute attribute = ParameterTool.GetAttribute(PersonalisationCte.GetConfigurationRAM(),
                                                                             param.Id,
                                                                             "HmiIndex",
                                                                             kernel);
                        if (attribute != null)
                        {
                            // HmiIndex is unboxed as ushort and stays 0 when the RAM attribute is
                            // missing.
                            hmIndex = (ushort)attribute.AsObject();
                        }
                        if (ProtectedParameters.Contains(paramFromConf1.Id))
                        {
                            insert = true;
                            nodeParam.SetHMIParam(param);
                            nodeParam.ParamStatusPty.IsMenuItem = false;
                            nodeParam.ParamStatusPty.HmiIndex = hmIndex;
                            nodeParam.Tag = nodeParam.ParamStatusPty;
                            // The node keeps the Conf0 parameter with the same ident name, which
                            // supplies its values for display.
                            nodeParam.SetParameters(ParameterTool.GetParameter(PersonalisationCte.GetConfigurationConf0(), ((IAttribute)attrIdentHMI).AsString(), kernel));                            
                            nodeParam.Text = HMIData.BuildMyMenuText(nodeParam.ParamStatusPty);
                            nodeParam.ParamStatusPty.ParentName = parentNode;
                            // Each leaf is checked against every earlier leaf, so finding shared
                            // nodes takes time proportional to the number of leaves already built.
                            CheckSharedElement(nodeParam);
                        }
                    }

                    if (insert)
                    {
                        retval.Nodes.Add(nodeParam);
                    }
                }
            }

            // Recursively add the groups' childs
            IList<IGroup> groupList = null;
            if ((groupList = NodeGrp.GetSubgroups()) != null)
            {
                foreach (IGroup group in groupList)
                {
                    FieldGroupNode(group, retval);
                }
            }

            // For recursive calls this returns the Parent passed in, and the caller ignores it.
            return Parent;
        }

        public bool IsValidPos(int iPos, int count)
        {
            // True for 0 through count - 1, so an empty list rejects every position.
            return (iPos >= 0) && (iPos < count);
        }

        /// <summary>
        /// Swaps two user-menu entries in the list named by parentGrid, looking them up by their
        /// stored position. Because list index and stored position are kept equal, the RemoveAt and
        /// Insert at the same index do not shift other entries.
        /// </summary>
        public bool SwapMyMenuElement(int iSwapPos1, int iSwapPos2, string parentGrid)
        {
            if (IsValidPos(iSwapPos1, myMenuDico[parentGrid].Count) && IsValidPos(iSwapPos2, myMenuDico[parentGrid].Count))
            {
                HMIData myMenuItem1 = null;
                HMIData myMenuItem2 = null;

                if ((myMenuItem1 = GetMyMenuParam(iSwapPos1, parentGrid)) != null)
                {
                    if ((myMenuItem2 = GetMyMenuParam(iSwapPos2, parentGrid)) != null)
                    {
                        myMenuItem1.AddInMyMenu(iSwapPos2);
                        myMenuItem2.AddInMyMenu(iSwapPos1);
                        myMenuDico[parentGrid].RemoveAt(iSwapPos2);
                        myMenuDico[parentGrid].Insert(iSwapPos2, myMenuItem1);
                        myMenuDico[parentGrid].RemoveAt(iSwapPos1);
                        myMenuDico[parentGrid].Insert(iSwapPos1, myMenuItem2);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Appends an item to the user menu named by its ParentName at the position the caller
        /// gives, unless it is a menu item, is already listed, or the list is full. An unknown
        /// ParentName throws KeyNotFoundException from the dictionary.
        /// </summary>
        public bool Add(HMIData Param, int iMyMenuPos)
        {
            string paramName = Param.ParentName;
            List<HMIData> paramList = myMenuDico[paramName];
            if ((!Param.IsMenuItem) && (!paramList.Contains(Param)) && (paramList.Count < PersonalisationCte.GetMyMenuEntryMax()))
            {
                Param.AddInMyMenu(iMyMenuPos);
                paramList.Add(Param);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds a parameter to the personalised list with neutral scaling (multiplier 1, divider 1,
        /// offset 0), so its result value equals its displayed current value. The details start
        /// unvalidated, so IsAllPersonalizedParametersAreValidated returns false until they are
        /// validated.
        /// </summary>
        public bool AddToParameterTabTargetZone(HMIData Param, int iMyMenuPos)
        {
            if (!Param.IsMenuItem
                && !ListOfPersonalizedParam.Contains(Param)
                && ListOfPersonalizedParam.Count < NumberOfParametersThatCanBePersonalized)
            {
                double value;
                ParameterPersonalizationDetails personalisedParam = new ParameterPersonalizationDetails();
                personalisedParam.CustomizedPrmLabel = Param.GetShortLabel();
                personalisedParam.CustomizedPrmUint = Param.GetUnitLabel();
                personalisedParam.Divider = 1;
                personalisedParam.Multiplier = 1;
                personalisedParam.Offset = 0;
                personalisedParam.ParamAddress = Param.GetParameterAddress();
                IAttribute attribute = Param.GetValuAttribute();
                string valueToDisplay = Atv71PmBrick.TransformRealValueToDisplayedValue(attribute, Param.GetParameterCurrentValue(kernel).ToString());
                if (double.TryParse(valueToDisplay, out value))
                {
                    personalisedParam.ParameterCurrentValue = value;
                    personalisedParam.ParamResultValue = value;
                }
                personalisedParam.ParamId = Param.GetIdentName();
                personalisedParam.Parameter = Param.Param;
                personalisedParam.IsValidated = false;

                // The key is the decimal address, the same form the constructor uses.
                string key = Param.GetParameterAddress().ToString();
                Param.UpdateParameterMenuPositionOnAdd(iMyMenuPos);
                // When the address is already in the dictionary, nothing is added, yet the
                // position is still updated and the method still returns true.
                if (!PersonalizedParamDico.ContainsKey(key))
                {
                    PersonalizedParamDico.Add(key, personalisedParam);
                    ListOfPersonalizedParam.Add(Param);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes user-menu entries by stored position, then renumbers the list. Positions are
        /// matched before any renumbering, so removing [2, 0] removes the entries that held
        /// positions 0 and 2.
        /// </summary>
        public void Remove(List<int> ListData, string parentTag)
        {
            HMIData myMenuItem = null;
            ListData.Sort();

            foreach (int Ident in ListData)
            {

                if ((myMenuItem = GetMyMenuParam(Ident, parentTag)) != null)
                {
                    myMenuItem.RemoveFromMyMenu();
                    myMenuDico[parentTag].Remove(myMenuItem);
                }
            }

            UpdateMyMenuPositions(parentTag);
        }

        /// <summary>
        /// Removes personalised entries by stored position. It drops their details, clears their
        /// configuration slots and then renumbers the rest from 0.
        /// </summary>
        public void RemoveFromParameterTabTargetZone(List<int> ListData)
        {
            HMIData myMenuItem = null;
            ListData.Sort();

            foreach (int Ident in ListData)
            {
                if ((myMenuItem = GetPersonalizedParam(Ident)) != null)
                {
                    IParameter param = myMenuItem.Param;
                    IExtendedAttribute attr = param.GetAttribute("mbAddress");
                    // The dictionary key comes from the parameter's "mbAddress" attribute, so it
                    // must equal the address used when the entry was added.
                    int address = Convert.ToInt32(((IAttribute)attr).AsObject());
                    if (PersonalizedParamDico.ContainsKey(address.ToString()))
                    {
                        PersonalizedParamDico.Remove(address.ToString());
                        UpdatePersonalizedParameterOnRemove(address);
                    }

                    if (ListOfPersonalizedParam.Contains(myMenuItem))
                    {
                        ListOfPersonalizedParam.Remove(myMenuItem);
                    }
                     myMenuItem.UpdateParameterMenuPositionOnRemove(Ident);
                   
                }
                
            }

            UpdateParameterMenuPositionForParameterTab();
        }

        /// <summary>
        /// Sets each entry's stored position to its list index, which GetMyMenuParam and
        /// SwapMyMenuElement rely on.
        /// </summary>
        private void UpdateMyMenuPositions(string parentName)
        {
            int position = 0;
            foreach (HMIData st in myMenuDico[parentName])
            {
                st.AddInMyMenu(position++);
            }
        }

        private void UpdateParameterMenuPositionForParameterTab ()
        {
            int position = 0;
            foreach (HMIData st in ListOfPersonalizedParam)
            {
                st.AddInMyMenu(position++);
            }
        }
        /// <summary>
        /// Takes every entry out of all three user menus and empties the lists.
        /// </summary>
        private void ClearMyMenuList()
        {
            foreach (KeyValuePair<string, List<HMIData>> pair in myMenuDico)
            {
                for (int i = 0; i < pair.Value.Count; i++)
                {
                    pair.Value[i].RemoveFromMyMenu();
                }
                pair.Value.Clear();
                UpdateMyMenuPositions(pair.Key);
            }
        }

        /// <summary>
        /// Removes the first entry whose HMI ident name matches the given item from whichever user
        /// menu contains the item; parentTag is not used.
        /// </summary>
        private void Remove(HMIData MyMenuItem, string parentTag)
        {
            foreach (KeyValuePair<string, List<HMIData>> pair in myMenuDico)
            {
                if (pair.Value.Contains(MyMenuItem))
                {
                    foreach (HMIData hmiValue in pair.Value)
                    {
                        if (hmiValue.GetHMIIdentName().Equals(MyMenuItem.GetHMIIdentName()))
                        {
                            hmiValue.RemoveFromMyMenu();
                            pair.Value.Remove(hmiValue);
                            UpdateMyMenuPositions(hmiValue.ParentName);
                            // The break ends the loop right after the list is changed, because
                            // continuing a foreach over a modified List would throw
                            // InvalidOperationException.
                            break;
                        }
                    }
                }
            } 
        }

        /// <summary>
        /// Returns the live list, so callers' changes affect this manager directly.
        /// </summary>
        public List<HMIData> GetMyMenuList(string parentName)
        {
            return myMenuDico[parentName];          
        }

        public Dictionary<string, List<HMIData>> GetMyMenuList()
        {
            return myMenuDico;
        }

        public List<HMIData> GetPersonalizedParametersList()
        {
            return ListOfPersonalizedParam;
        }

        /// <summary>
        /// Clears all three user menus; there is nothing to renumber because the lists end up
        /// empty.
        /// </summary>
        public void RemoveAll()
        {
            foreach (KeyValuePair<string, List<HMIData>> pair in myMenuDico)
            {
                foreach (HMIData myMenuItem in pair.Value)
                {
                    myMenuItem.RemoveFromMyMenu();
                }
                pair.Value.Clear();
            }
        }

        /// <summary>
        /// An unknown tag leaves the search list empty, so the method returns null.
        /// </summary>
        private HMIData GetMyMenuParam(int iIdent, string parentTag)
        {
            List<HMIData> myMenuList = new List<HMIData>();

            if (parentTag.Equals("HMI_Conf0"))
            {
                myMenuList = m_0MyMenuList;
            }
            else if (parentTag.Equals("HMI_Conf1"))
            {
                myMenuList = m_1MyMenuList;
            }
            else if (parentTag.Equals("HMI_Conf2"))
            {
                myMenuList = m_2MyMenuList;
            }

            foreach (HMIData Param in myMenuList)
            {
                if (Param.GetMyMenuPos() == iIdent)
                {
                    return Param;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds a personalised entry by its stored position, or null when none matches.
        /// </summary>
        public HMIData GetPersonalizedParam(int iIdent)
        {
            foreach (HMIData Param in ListOfPersonalizedParam)
            {
                if (Param.GetMyMenuPos() == iIdent)
                {
                    return Param;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks the tree depth first and saves each node's hidden flag, so the whole visibility
        /// tree reaches the configuration.
        /// </summary>
        private void SaveNodeVisibilityStatus(HMINode Node)
        {
            SaveVisibilityForDataHMI(Node.ParamStatusPty);
            HMINode CurrentNode = null;

            for (int i = 0; i < Node.Nodes.Count; i++)
            {
                CurrentNode = Node.Nodes[i] as HMINode;
                SaveNodeVisibilityStatus(CurrentNode);
            }
        }

        private void ProcessNodeHandle(object node)
        {
            HMINode inputNode = (HMINode)node;

            SaveNodeVisibilityStatus(inputNode);
        }

        /// <summary>
        /// Writes the hidden flag as "True" or "False" to the node's HMI configuration parameter.
        /// For a parameter node it also writes the flag to its "_Protect" copy in the
        /// protected-parameters configuration.
        /// </summary>
        private void SaveVisibilityForDataHMI(HMIData hmiData)
        {
            IParameter parameter = null;
            IExtendedAttribute attribute = null;

            if ((parameter = ParameterTool.GetParameter(PersonalisationCte.GetConfigurationHMI(), hmiData.GetHMIIdentName(), pmBrick)) != null)
            {
                attribute = parameter.GetAttribute(PersonalisationCte.GetAttributeHidden());
                attribute.ChangeFromString(this, hmiData.IsHidden().ToString());
            }
            if (!hmiData.IsMenuItem)
            {
                string parameterProtectId = hmiData.GetIdentName() + UnderScoreProtect;
                if ((parameter = ParameterTool.GetParameter(PersonalisationCte.HMI_PROTECTED_PARAMETERS, parameterProtectId, pmBrick)) != null)
                {
                    attribute = parameter.GetAttribute(PersonalisationCte.GetAttributeHidden());
                    attribute.ChangeFromString(this, hmiData.IsHidden().ToString());
                }
            }
        }

        /// <summary>
        /// Returns the other shared nodes that CanBeShared matches on the checked node's ident
        /// name, comparing by reference to leave out the node itself; the result is never null.
        /// </summary>
        public List<HMINode> GetSharedItems(HMINode CheckedNode)
        {
            List<HMINode> checkNodeList = new List<HMINode>();

            foreach (HMINode CurrentNode in m_SharedList)
            {
                if (CurrentNode.CanBeShared(CheckedNode.ParamStatusPty.GetIdentName()))
                {
                    if (CurrentNode != CheckedNode)
                    {
                        checkNodeList.Add(CurrentNode);
                    }
                }
            }
            return checkNodeList;
        }

        /// <summary>
        /// Compares a new leaf with all earlier leaves. If any matches, both are marked shared and
        /// each is added to m_SharedList once, so a third node with the same name adds only itself.
        /// </summary>
        private void CheckSharedElement(HMINode Node)
        {
            string newIdentName = Node.ParamStatusPty.GetIdentName();
            bool shared = false;

            foreach (HMINode currentNode in m_LeafList)
            {
                if (currentNode.CanBeShared(newIdentName))
                {
                    shared = true;
                    if (!currentNode.IsShared())
                    {
                        currentNode.SetShared(true);
                        m_SharedList.Add(currentNode);
                    }
                }
            }

            if (shared)
            {
                Node.SetShared(true);
                m_SharedList.Add(Node);
            }

            m_LeafList.Add(Node);
        }

        /// <summary>
        /// Takes the node out of the user menus, then makes it invisible and hides every shared
        /// node with the same ident name.
        /// </summary>
        public void Hide(HMINode Node)
        {
            Remove(Node.ParamStatusPty, Node.ParamStatusPty.ParentName);
            if (!Node.ParamStatusPty.IsHidden())
            {
                Node.SetInvisibleAspect(false);

                if (Node.IsShared())
                {
                    List<HMINode> checkSharedList = null;
                    if ((checkSharedList = GetSharedItems(Node)) != null)
                    {
                        foreach (HMINode selectedNode in checkSharedList)
                        {
                            // Shared nodes call Hide on each other, so this recursion ends only
                            // once the IsHidden check returns true for nodes already handled.
                            Hide(selectedNode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hides the whole visibility tree and empties all user menus, so no hidden entry is left
        /// in a menu.
        /// </summary>
        public void HideAll()
        {
            m_RootVisibilityNode.SetInvisibleAspect(true);
            ClearMyMenuList();
        }

        /// <summary>
        /// Shows a node, passing true for menu nodes and false for parameter nodes. It then clears
        /// the Hide flag on every ancestor up to the root, so the shown node is not left under a
        /// hidden parent.
        /// </summary>
        public void Show(HMINode Node)
        {
            if (Node.ParamStatusPty.IsMenuItem)
                Node.SetVisibleAspect(true);
            else
                Node.SetVisibleAspect(false);
            HMINode ParentNode = Node;
            while ((ParentNode.Parent is HMINode))
            {
                ParentNode = (HMINode)ParentNode.Parent;
                ParentNode.ParamStatusPty.Hide = false;
            }           
        }

        public void ShowAll()
        {
            m_RootVisibilityNode.SetVisibleAspect(true);
        }

        /// <summary>
        /// Builds the HMI user menu configuration table.
        /// </summary>
        public static void DownloadConfiguration(IKernel kernel)
        {
            int nbBytesPerEntry = 4;
            int nbParamHmiSupported = 3;
            int nbUserMenu = 2;
            // Conf Buffer: 4 bytes * ParamHmiSupported * USER_MENU_MAX_Count
            byte[] dataConf = new byte[nbBytesPerEntry * nbParamHmiSupported * nbUserMenu];

            byte[] userMenuConfig = new byte[nbParamHmiSupported];
            userMenuConfig[0] = 18;
            userMenuConfig[1] = 19;
            userMenuConfig[2] = 23;

            int index = 0;
            for (byte iHMIParam = 0; iHMIParam < nbParamHmiSupported; iHMIParam++)
            {
                for (byte iMyMenuPosition = 0; iMyMenuPosition < nbUserMenu; iMyMenuPosition++)
                {
                    // Hyp: At startup the Table is empty (cleared)
                    // Write at 0x0000 address the HMI index and 2 indexes
                    dataConf[index++] = 0x00;
                    dataConf[index++] = 0x00;
                    dataConf[index++] = userMenuConfig[iHMIParam];
                    dataConf[index++] = iMyMenuPosition;
                }
            }
        }

        internal bool IsMyMenuListFull(string parentName)
        {
            // A list counts as full at or above the limit from GetMyMenuEntryMax, the same limit
            // Add checks.
            return myMenuDico[parentName].Count >= PersonalisationCte.GetMyMenuEntryMax();
        }

        internal bool IsPersonalizedParamListFull()
        {
            return ListOfPersonalizedParam.Count >= NumberOfParametersThatCanBePersonalized;
        }

        /// <summary>
        /// Returns true when every detail entry is validated, including when the dictionary is
        /// empty.
        /// </summary>
        internal bool IsAllPersonalizedParametersAreValidated()
        {
            bool valid = true;
            foreach (var item in PersonalizedParamDico)
            {
                if (!item.Value.IsValidated)
                {
                    valid = false;
                    break;
                }
            }
            return valid;
        }

        /// <summary>
        /// Resets all 15 slots in all three configurations to neutral values. It then writes each
        /// validated entry into the next free slot from 0, in dictionary order, stopping after 15,
        /// so removed entries leave no gaps.
        /// </summary>
        internal void UpdatePersonalizedParameters()
        {
            int personalizedParametersCounter = 0;

            byte unitCfgValueForDefaultUnit = (byte)unitCfgValueUnitCustomized;
            for (int index = 0; index < NumberOfParametersThatCanBePersonalized; index++)
            {
                personalisedConfiguration0.GetAttribute(ParamAddress + index).ChangeFrom(this, 0);
                personalisedConfiguration0.GetAttribute(CustomizedPrmLabel + index).ChangeFrom(this, string.Empty);
                personalisedConfiguration0.GetAttribute(CustomizedPrmUint + index).ChangeFrom(this, string.Empty);
                personalisedConfiguration0.GetAttribute(Divider + index).ChangeFrom(this, 1);
                personalisedConfiguration0.GetAttribute(Multiplier + index).ChangeFrom(this, 1);
                personalisedConfiguration0.GetAttribute(Offset + index).ChangeFrom(this, 0);

                unitCfgValueForDefaultUnit = 0;
                personalisedConfiguration0.GetAttribute(UnitCfg + index).ChangeFrom(this, unitCfgValueForDefaultUnit);

                personalisedConfiguration1.GetAttribute(ParamAddress + index).ChangeFrom(this, 0);
                personalisedConfiguration1.GetAttribute(CustomizedPrmLabel + index).ChangeFrom(this, string.Empty);
                personalisedConfiguration1.GetAttribute(CustomizedPrmUint + index).ChangeFrom(this, string.Empty);
                personalisedConfiguration1.GetAttribute(Divider + index).ChangeFrom(this, 1);
                personalisedConfiguration1.GetAttribute(Multiplier + index).ChangeFrom(this, 1);
                personalisedConfiguration1.GetAttribute(Offset + index).ChangeFrom(this, 0);

                unitCfgValueForDefaultUnit = 0;
                personalisedConfiguration1.GetAttribute(UnitCfg + index).ChangeFrom(this, unitCfgValueForDefaultUnit);

                personalisedConfiguration2.GetAttribute(ParamAddress + index).ChangeFrom(this, 0);
                personalisedConfiguration2.GetAttribute(CustomizedPrmLabel + index).ChangeFrom(this, string.Empty);
                personalisedConfiguration2.GetAttribute(CustomizedPrmUint + index).ChangeFrom(this, string.Empty);
                personalisedConfiguration2.GetAttribute(Divider + index).ChangeFrom(this, 1);
                personalisedConfiguration2.GetAttribute(Multiplier + index).ChangeFrom(this, 1);
                personalisedConfiguration2.GetAttribute(Offset + index).ChangeFrom(this, 0);

                unitCfgValueForDefaultUnit = 0;
                personalisedConfiguration2.GetAttribute(UnitCfg + index).ChangeFrom(this, unitCfgValueForDefaultUnit);
            }

            foreach (var item in PersonalizedParamDico)
            {
                if (personalizedParametersCounter >= NumberOfParametersThatCanBePersonalized)
                    break;
                if (item.Value != null && item.Value.IsValidated)
                {
                    // Convert.ToUInt16 throws OverflowException for an address above 65535.
                    ushort paramAddress = Convert.ToUInt16(item.Value.ParamAddress);
                    string labelShortValue = item.Value.CustomizedPrmLabel;

                    string unitCustomized =  item.Value.CustomizedPrmUint!=null ? item.Value.CustomizedPrmUint:"";
                    
                    string unitLongValue = String.Empty;
                    string unitShortValue = String.Empty;
                    IParameter param = item.Value.Parameter;
                    if (param != null)
                    {
                        IExtendedAttribute unitLabelAttribute = param.GetAttribute("UnitLabel");
                        if (unitLabelAttribute != null)
                        {
                            unitLongValue = ((IAttribute)unitLabelAttribute).AsString();
                        }

                        IExtendedAttribute shortLabelAttribute = param.GetAttribute("ShortLabel");
                        if (shortLabelAttribute != null)
                        {
                            unitShortValue = ((IAttribute)shortLabelAttribute).AsString();
                            // A label equal to the parameter's own short label is stored as empty,
                            // so only labels that differ are kept as custom.
                            if (unitShortValue.Equals(labelShortValue))
                            {
                                labelShortValue = string.Empty;
                            }
                        }
                    }

                    personalisedConfiguration0.GetAttribute(ParamAddress + personalizedParametersCounter).ChangeFrom(this, paramAddress);
                    personalisedConfiguration0.GetAttribute(CustomizedPrmLabel + personalizedParametersCounter).ChangeFrom(this, labelShortValue);
                    personalisedConfiguration0.GetAttribute(CustomizedPrmUint + personalizedParametersCounter).ChangeFrom(this, unitCustomized);
                    personalisedConfiguration0.GetAttribute(Divider + personalizedParametersCounter).ChangeFrom(this, item.Value.Divider);
                    personalisedConfiguration0.GetAttribute(Multiplier + personalizedParametersCounter).ChangeFrom(this, item.Value.Multiplier);

                    personalisedConfiguration1.GetAttribute(ParamAddress + personalizedParametersCounter).ChangeFrom(this, paramAddress);
                    personalisedConfiguration1.GetAttribute(CustomizedPrmLabel + personalizedParametersCounter).ChangeFrom(this, labelShortValue);
                    personalisedConfiguration1.GetAttribute(CustomizedPrmUint + personalizedParametersCounter).ChangeFrom(this, unitCustomized);
                    personalisedConfiguration1.GetAttribute(Divider + personalizedParametersCounter).ChangeFrom(this, item.Value.Divider);
                    personalisedConfiguration1.GetAttribute(Multiplier + personalizedParametersCounter).ChangeFrom(this, item.Value.Multiplier);

                    personalisedConfiguration2.GetAttribute(ParamAddress + personalizedParametersCounter).ChangeFrom(this, paramAddress);
                    personalisedConfiguration2.GetAttribute(CustomizedPrmLabel + personalizedParametersCounter).ChangeFrom(this, labelShortValue);
                    personalisedConfiguration2.GetAttribute(CustomizedPrmUint + personalizedParametersCounter).ChangeFrom(this, unitCustomized);
                    personalisedConfiguration2.GetAttribute(Divider + personalizedParametersCounter).ChangeFrom(this, item.Value.Divider);
                    personalisedConfiguration2.GetAttribute(Multiplier + personalizedParametersCounter).ChangeFrom(this, item.Value.Multiplier);

                    // A zero offset, or no offset attribute found at construction, leaves
                    // OffsetRawValue as it was; 1.5 becomes "150" and -1 becomes "65436".
                    if (item.Value.Offset != 0  && OffSetRawValAttr != null)
                    {
                        double offsetValue = item.Value.Offset;
                        string displayedOffsetvalue = offsetValue.ToString(CultureInfo.InvariantCulture);
                        string transferDisplayOffsetToReal = TransferDisplayOffsetToReal(displayedOffsetvalue).ToString();
                        ushort offset = 0;
                        // A converted value with a fraction, such as 123.4 from 1.234, does not
                        // parse as ushort, so OffsetRawValue stays as it was.
                        if (ushort.TryParse(transferDisplayOffsetToReal, out offset))
                        {
                            item.Value.OffsetRawValue = offset;
                        }
                    }

                    personalisedConfiguration0.GetAttribute(Offset + personalizedParametersCounter).ChangeFrom(this, item.Value.OffsetRawValue);
                    personalisedConfiguration1.GetAttribute(Offset + personalizedParametersCounter).ChangeFrom(this, item.Value.OffsetRawValue);
                    personalisedConfiguration2.GetAttribute(Offset + personalizedParametersCounter).ChangeFrom(this, item.Value.OffsetRawValue);

                    // Free text gets 64; a standard unit gets 128 plus its index, so "Hz" gives
                    // 138.
                    unitCfgValueForDefaultUnit = (byte)unitCfgValueUnitCustomized;
                    if (standardUnits.Contains(unitCustomized))
                    {
                        unitCfgValueForDefaultUnit = (byte)unitCfgValueUnitInStandardUnitList;
                        int indexDefaultUnit = standardUnits.IndexOf(unitCustomized);
                        unitCfgValueForDefaultUnit = (byte)(unitCfgValueUnitInStandardUnitList + indexDefaultUnit);
                    }
                    else if (unitCustomized == String.Empty)
                    {
                        unitCfgValueForDefaultUnit = (byte)unitCfgValueUnitInStandardUnitList;
                    }

                    // A unit equal to the parameter's own UnitLabel gets code 0, even if it is in
                    // standardUnits.
                    if (unitCustomized.Equals(unitLongValue))
                    {
                        unitCfgValueForDefaultUnit = 0;
                    }

                    personalisedConfiguration0.GetAttribute(UnitCfg + personalizedParametersCounter).ChangeFrom(this, unitCfgValueForDefaultUnit);
                    personalisedConfiguration1.GetAttribute(UnitCfg + personalizedParametersCounter).ChangeFrom(this, unitCfgValueForDefaultUnit);
                    personalisedConfiguration2.GetAttribute(UnitCfg + personalizedParametersCounter).ChangeFrom(this, unitCfgValueForDefaultUnit);

                    personalizedParametersCounter++;
                }
            }
        }

        /// <summary>
        /// In each of the three configurations, clears every slot whose address text equals the
        /// given address and resets its scaling to neutral; the unit code is left unchanged.
        /// </summary>
        internal void UpdatePersonalizedParameterOnRemove(int parameterAddress)
        {
            foreach (IConfiguration personalisedConfig in personalisedConfList)
            {
                UInt16 paramAddress = 0;
                string nullString = string.Empty;
                int unitValue = 1;
                int nullValue = 0;

                for (int index = 0; index < NumberOfParametersThatCanBePersonalized; index++)
                {
                    string value = personalisedConfig.GetAttribute(ParamAddress + index).ToString();
                    if (value == parameterAddress.ToString())
                    {
                        personalisedConfig.GetAttribute(ParamAddress + index).ChangeFrom(this, paramAddress);
                        personalisedConfig.GetAttribute(CustomizedPrmLabel + index).ChangeFrom(this, nullString);
                        personalisedConfig.GetAttribute(CustomizedPrmUint + index).ChangeFrom(this, nullString);
                        personalisedConfig.GetAttribute(Divider + index).ChangeFrom(this, unitValue);
                        personalisedConfig.GetAttribute(Multiplier + index).ChangeFrom(this, unitValue);
                        personalisedConfig.GetAttribute(Offset + index).ChangeFrom(this, nullValue);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a raw 16-bit offset in hundredths into display text. 0 to 9999 is divided by 100,
        /// so 150 gives "1.5"; above 9999 it is read as a negative number, so 65436 gives "-1" and
        /// 10000 gives "-555.36". A negative input returns an empty string.
        /// </summary>
        private string TransferRealOffsetToDisplay(double value)
        {
            string newvalue = string.Empty;
            if (value >= 0 && value <= 9999)
            {
                double val = value / 100;
                newvalue = val.ToString(CultureInfo.InvariantCulture);
            }
            else if (value > 9999)
            {
                double val = value - 65536;
                newvalue = (val / 100).ToString(CultureInfo.InvariantCulture);
            }

            return newvalue;
        }

        /// <summary>
        /// Inverse of TransferRealOffsetToDisplay: "1.5" gives 150 and "-1" gives 65436, while text
        /// that does not parse counts as 0.
        /// </summary>
        private double TransferDisplayOffsetToReal(string displayedValue)
        {
            double value = 0;
            double newValue = 0;

            double.TryParse(displayedValue, NumberStyles.Any, CultureInfo.InvariantCulture, out value);

            if (value >= 0)
            {
                newValue = value * 100;
            }
            else
            {
                newValue = (65536) + (value * 100);
            }

            return newValue;
        }

        /// <summary>
        /// Resets all 15 slots of all three configurations to address 0, empty label and unit,
        /// multiplier and divider 1 and offset 0; the unit codes are not changed.
        /// </summary>
        internal void UpdatePersonalizedParametersOnRemoveAll()
        { 
            foreach (IConfiguration personalisedConfig in personalisedConfList)
            {
                UInt16 paramAddress = 0;
                string nullString = string.Empty;
                int unitValue = 1;
                int nullValue = 0;

                for (int index = 0; index < NumberOfParametersThatCanBePersonalized; index++)
                {
                    personalisedConfig.GetAttribute(ParamAddress + index).ChangeFrom(this, paramAddress);
                    personalisedConfig.GetAttribute(CustomizedPrmLabel + index).ChangeFrom(this, nullString);
                    personalisedConfig.GetAttribute(CustomizedPrmUint + index).ChangeFrom(this, nullString);
                    personalisedConfig.GetAttribute(Divider + index).ChangeFrom(this, unitValue);
                    personalisedConfig.GetAttribute(Multiplier + index).ChangeFrom(this, unitValue);
                    personalisedConfig.GetAttribute(Offset + index).ChangeFrom(this, nullValue);
                }
            }
        }

        /// <summary>
        /// Values that are valid for PCD
        /// </summary>
        [Flags]
        public enum PCDState
        {
            None = 0x00,
            KeypadProtected = 0x02,
            ModbusProtected = 0x08,
            CANopenProtected = 0x40,
            CommunicationProtected = 0x200
        }
    }
}
