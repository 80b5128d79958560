/*
 * The record of one keypad menu entry, carried by an HMINode. A parameter entry answers from two
 * parameters: HMIParam, the menu group's parameter, gives the HMI identifier and the tree
 * position; Param, the drive parameter in RAM, gives the identifier, the labels, the value, the
 * address and the hidden flag stored by Apply. A menu entry answers from its group. One position
 * serves both the user menus and the personalised parameters list; -1 means not placed. Two
 * records of the same keypad entry are equal, whichever tree they come from.
 */
using System;
using ArchitectureLayer.Architecture;
using Drive.Helpers;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Parameters;

namespace ATV71Personalisation
{
    public class HMIData
    {
        private IParameter m_Param;
        private int m_iMyMenuPos = -1;

        #region public properties
        /// <summary>
        /// Setting it also takes the hidden flag from the parameter's hidden attribute.
        /// </summary>
        public IParameter Param
        {
            get { return m_Param; }
            set
            {
                m_Param = value;
                IAttribute attrHidden = (value != null) ? value.GetAttribute(PersonalisationCte.GetAttributeHidden()) : null;
                Hide = attrHidden != null && Convert.ToBoolean(attrHidden.AsObject());
            }
        }

        public IParameter HMIParam { get; set; }
        public IGroup Group { get; set; }
        public bool IsMenuItem { get; set; }
        public int HmiIndex { get; set; }
        public string ParentName { get; set; }
        public bool Hide { get; set; }

        public bool Forbidden
        {
            get { return Group != null && PersonalisationCte.ForbiddenMenuList.Contains(Group.Id); }
        }
        #endregion

        #region public member functions
        public bool IsHidden()
        {
            return Hide;
        }

        public string GetHMIIdentName()
        {
            if (Group != null)
                return Group.Id;
            return GetAttributeText(HMIParam, PersonalisationCte.GetAttributeIdentHMI());
        }

        public string GetIdentName()
        {
            return GetAttributeText(Param, PersonalisationCte.GetAttributeParamId());
        }

        public bool IsSameIdent(string strName)
        {
            return GetIdentName() == strName;
        }

        public int GetPosition()
        {
            IAttribute attrPosition = null;
            if (Group != null)
                attrPosition = Group.GetAttribute(PersonalisationCte.GetAttributeTreePosition());
            else if (HMIParam != null)
                attrPosition = HMIParam.GetAttribute(PersonalisationCte.GetAttributeTreePosition());
            return (attrPosition != null) ? Convert.ToInt32(attrPosition.AsObject()) : 0;
        }

        public string GetShortLabel()
        {
            return GetAttributeText(Param, PersonalisationCte.GetAttributeShortLabel());
        }

        public string GetUnitLabel()
        {
            return GetAttributeText(Param, "UnitLabel");
        }

        public IAttribute GetValuAttribute()
        {
            return (Param != null) ? Param.GetAttribute("Value") : null;
        }

        public object GetParameterCurrentValue(IKernel kernel)
        {
            return ParameterTool.GetAttribute(PersonalisationCte.GetConfigurationRAM(), GetIdentName(), "Value", kernel).AsObject();
        }

        public uint GetParameterAddress()
        {
            IAttribute attrAddress = (Param != null) ? Param.GetAttribute("mbAddress") : null;
            return (attrAddress != null) ? Convert.ToUInt32(attrAddress.AsObject()) : 0;
        }

        public static string BuildMyMenuText(HMIData data)
        {
            return data.GetHMIIdentName() + "( " + GetAttributeText(data.Param, PersonalisationCte.GetAttributeMenuNodeName()) + " )";
        }

        public void AddInMyMenu(int iPos)
        {
            m_iMyMenuPos = iPos;
        }

        public void RemoveFromMyMenu()
        {
            m_iMyMenuPos = -1;
        }

        public int GetMyMenuPos()
        {
            return m_iMyMenuPos;
        }

        public void UpdateParameterMenuPositionOnAdd(int iPos)
        {
            m_iMyMenuPos = iPos;
        }

        public void UpdateParameterMenuPositionOnRemove(int iPos)
        {
            m_iMyMenuPos = -1;
        }

        public override bool Equals(object obj)
        {
            HMIData other = obj as HMIData;
            return other != null && other.GetHMIIdentName() == GetHMIIdentName();
        }

        public override int GetHashCode()
        {
            return GetHMIIdentName().GetHashCode();
        }
        #endregion

        #region private members
        private static string GetAttributeText(IParameter param, string strName)
        {
            IAttribute attribute = (param != null) ? param.GetAttribute(strName) : null;
            return (attribute != null) ? attribute.AsString() : string.Empty;
        }
        #endregion
    }
}
