/*
 * Holds the fixed names used with the keypad menu data: the attribute names of parameter entries,
 * the configuration name, the three custom-menu group identifiers, the forbidden menu list and the
 * entry limit for a custom menu. Callers reach the private constants only through the static
 * getters.
 */
using System.Collections.Generic;

namespace ATV71Personalisation
{
    public class PersonalisationCte
    {

        /// <summary>
        /// Public and mutable, so any code in the process can change this list for every caller.
        /// </summary>
        public static List<string> ForbiddenMenuList = new List<string>(new string[] {"V0_MenuReference","V0_MenuMonitoring",
            "V0_ConfigurationMenu"});

        /// <summary>
        /// Indexed 0 to 2 by GetGroupTVMenuMyMenu.
        /// </summary>
        private static List<string> myMenuGroupList = new List<string>(new string[] {"ParametersListDataSources.TVMenu.0MyMenu",
            "ParametersListDataSources.TVMenu.1MyMenu",
            "ParametersListDataSources.TVMenu.2MyMenu"});

        #region Constructeur
        public PersonalisationCte()
        {

        }
        #endregion

        #region private Constantes
        private const int cteMyMenuEntryMax = 15;
        private const string cteUnknown = "Unknown attribute !!";
        private const string cteAttributeHidden = "Protection";
        /// <summary>
        /// Same string as cteAttributeIdentHMI, so GetAttributeParamId and GetAttributeIdentHMI
        /// return the same attribute name.
        /// </summary>
        private const string cteAttributeParamId = "Mnemo";
        private const string cteAttributeTreePosition = "TreePosition";
        private const string cteAttributeIdentHMI = "Mnemo";
        private const string cteAttributeGroupMenuIdent = "GroupName";
        private const string cteAttributeShortLabel = "ShortLabel";
        private const string cteAttributeMenuNodeName = "LongLabel";
        /// <summary>
        /// cteConfigurationHMI, cteConfRam and cteConfigurationConf0 hold the same value, so the
        /// three configuration getters return the same string.
        /// </summary>
        private const string cteConfigurationHMI = "RAM";
        private const string cteTVMenuMyMenuGroup = "ParametersListDataSources.TVMenu.MyMenu";
        private const string cteConfRam = "RAM";
        private const string cteConfigurationConf0 = "RAM";
        #endregion

        #region public Constantes

        /// <summary>
        /// A static field and not a const, so it can be reassigned at run time.
        /// </summary>
        public static string HMI_PROTECTED_PARAMETERS = "HMI_PROTECTED_PARAMETERS";
        #endregion

        #region public member functions
        /// <summary>
        /// Any i outside 0 to 2 throws ArgumentOutOfRangeException from the list indexer.
        /// </summary>
        public static string GetGroupTVMenuMyMenu(int i)
        {
            return myMenuGroupList[i];
        }

        public static string GetConfigurationRAM()
        {
            return cteConfRam;
        }
        public static int GetMyMenuEntryMax()
        {
            return cteMyMenuEntryMax;
        }
        public static string GetAttributeShortLabel()
        {
            return cteAttributeShortLabel;
        }
        public static string GetAttributeTreePosition()
        {
            return cteAttributeTreePosition;
        }

        public static string GetAttributeParamId()
        {
            return cteAttributeParamId;
        }
        public static string GetConfigurationConf0()
        {
            return cteConfigurationConf0;
        }
        public static string GetConfigurationHMI()
        {
            return cteConfigurationHMI;
        }
        public static string GetAttributeMenuNodeName()
        {
            return cteAttributeMenuNodeName;
        }
        public static string GetAttributeIdentHMI()
        {
            return cteAttributeIdentHMI;
        }
        public static string GetAttributeGroupMenuIdent()
        {
            return cteAttributeGroupMenuIdent;
        }
        public static string GetAttributeHidden()
        {
            return cteAttributeHidden;
        }
        #endregion
    }
}
