/*
 * Extends a Windows Forms tree node with an HMIData record holding one keypad menu entry's display
 * state, plus a shared flag. Every constructor runs Init, so each node starts with its own new
 * record, and Clone copies the record and the flag onto the copy. The searches walk a branch depth
 * first and return the first match. BuildCompletePathName climbs the parents to build a path. The
 * visibility setters push a hide flag down the branch through ChangeStatusParamNode.
 */
using System.Windows.Forms;

namespace ATV71Personalisation
{
    public class HMINode : TreeNode
    {
        #region private data members, member functions
        /// <summary>
        /// Replaced by the ParamStatusPty setter, which can leave it null; the visibility setters
        /// therefore check it before use.
        /// </summary>
        private HMIData m_ParamStatus;
        /// <summary>
        /// False until SetShared is called; Clone carries it over to the copy.
        /// </summary>
        private bool m_bShared;
        #endregion

        #region constructors
        /// <summary>
        /// Runs Init here too, so a node built by serialization also starts with a record.
        /// </summary>
        protected HMINode(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
            Init();
        }

        public HMINode(string text, int imageIndex, int selectedImageIndex, HMINode[] children) : base(text, imageIndex, selectedImageIndex, children)
        {
            Init();
        }

        public HMINode(string text, int imageIndex, int selectedImageIndex) : base(text, imageIndex, selectedImageIndex)
        {
            Init();
        }

        public HMINode(string text, HMINode[] children) : base(text, children)
        {
            Init();
        }

        public HMINode(string text) : base(text)
        {
            Init();
        }

        public HMINode()
        {
            Init();
        }
        #endregion

        #region TreeNode overrides
        public override object Clone()
        {
            // base.Clone builds the copy from this node's runtime type and clones the children, so
            // the cast holds; it knows nothing of the two fields below, so without these lines the
            // copy would keep the blank record from Init.
            HMINode clonedNode = (HMINode)base.Clone();
            clonedNode.m_ParamStatus = this.m_ParamStatus;
            clonedNode.m_bShared = this.m_bShared;
            return clonedNode;
        }
        #endregion

        #region private members
        private void Init()
        {
            m_ParamStatus = new HMIData();
        }
        #endregion

        #region static public member functions
        /// <summary>
        /// Joins the HMI identifiers of all ancestors, root first, each followed by a backslash,
        /// and leaves out the node's own name; for C under B under root A the loop gives "B\" then
        /// "A\B\". A root or null node gives "", and the climb stops at the first parent that is
        /// not an HMINode.
        /// </summary>
        public static string BuildCompletePathName(HMINode Node)
        {
            if (Node == null || Node.Parent == null)
                return "";
            HMINode par = Node.Parent as HMINode;
            string strBuildCompletePathName = "";
            while (par != null)
            {
                strBuildCompletePathName = strBuildCompletePathName.Insert(0, par.m_ParamStatus.GetHMIIdentName() + "\\");
                par = par.Parent as HMINode;
            }
            return strBuildCompletePathName;
        }
        #endregion

        #region public member functions
        /// <summary>
        /// Pre-order search: it tests this node before its children, in Nodes order, and returns
        /// the first hit. Menu items never match by index.
        /// </summary>
        public HMINode FindHMI(int iIdent)
        {
            if (m_ParamStatus.HmiIndex == iIdent && !m_ParamStatus.IsMenuItem)
                return this;
            HMINode pHmiNode = null;
            HMINode pHmiNodeFound = null;

            for (int i = 0; i < Nodes.Count; i++)
            {
                pHmiNode = Nodes[i] as HMINode;
                if ((pHmiNodeFound = pHmiNode.FindHMI(iIdent)) != null)
                    return pHmiNodeFound;
            }
            return null;
        }

        /// <summary>
        /// Unlike the int overload, this also matches menu items, because it compares only the HMI
        /// identifier name.
        /// </summary>
        public HMINode FindHMI(string strIdent)
        {
            if (m_ParamStatus.GetHMIIdentName() == strIdent)
                return this;
            HMINode pHmiNode = null;
            HMINode pHmiNodeFound = null;

            for (int i = 0; i < Nodes.Count; i++)
            {
                pHmiNode = Nodes[i] as HMINode;
                if ((pHmiNodeFound = pHmiNode.FindHMI(strIdent)) != null)
                    return pHmiNodeFound;
            }
            return null;
        }

        /// <summary>
        /// Same walk as FindHMI, but it compares GetIdentName rather than the HMI identifier.
        /// </summary>
        public HMINode Find(string strIdent)
        {
            if (m_ParamStatus.GetIdentName() == strIdent)
                return this;
            HMINode pHmiNode = null;
            HMINode pHmiNodeFound = null;

            for (int i = 0; i < Nodes.Count; i++)
            {
                pHmiNode = Nodes[i] as HMINode;
                if ((pHmiNodeFound = pHmiNode.Find(strIdent)) != null)
                    return pHmiNodeFound;
            }
            return null;
        }

        /// <summary>
        /// Menu items display their HMI identifier; every parameter node, hidden or not, displays
        /// the text built by BuildMyMenuText.
        /// </summary>
        public override string ToString()
        {
            if (m_ParamStatus.IsMenuItem)
                return m_ParamStatus.GetHMIIdentName();
            else
                if (m_ParamStatus.IsHidden())
                {
                    HMINode myParent = Parent as HMINode;
                    if (myParent != null && myParent.m_ParamStatus.IsHidden())
                        return HMIData.BuildMyMenuText(m_ParamStatus);
                    else
                        return HMIData.BuildMyMenuText(m_ParamStatus);
                }
                else
                    return HMIData.BuildMyMenuText(m_ParamStatus);
        }

        public void SetParameters(ParametersManager.Valorizations.Parameters.IParameter param)
        {
            m_ParamStatus.Param = param;
        }

        public void SetHMIParam(ParametersManager.Valorizations.Parameters.IParameter param)
        {
            m_ParamStatus.HMIParam = param;
        }

        public void SetVisibleAspect(bool bRecursive)
        {
            if (m_ParamStatus != null)
            {
                ChangeStatusParamNode(false, bRecursive);
            }
        }

        public void SetInvisibleAspect(bool bRecursive)
        {
            if (m_ParamStatus != null)
            {
                // A Forbidden node is left as it is unless it is the root. The check applies only
                // to the node called, not to the descendants reached by recursion.
                if (!m_ParamStatus.Forbidden || Parent == null)
                {
                    ChangeStatusParamNode(true, bRecursive);
                }
            }
        }

        private void ChangeStatusParamNode(bool bHide, bool bRecursive)
        {
            // The root's own Hide flag is never changed, so on the root only the recursion into
            // the children has any effect.
            if (Parent != null)
            {
                m_ParamStatus.Hide = bHide;
            }

            if (bRecursive)
            {
                HMINode node = null;

                for (int i = 0; i < Nodes.Count; i++)
                {
                    // Lets the form handle pending messages while a large branch is walked, so the
                    // window keeps responding.
                    Application.DoEvents();
                    node = Nodes[i] as HMINode;
                    node.ChangeStatusParamNode(bHide, bRecursive);
                }

            }
        }

        private void ProcessNodeHandle(object status)
        {
            // Takes object, so status must be a NodeStatus or the cast throws
            // InvalidCastException.
            NodeStatus nodeStatus = (NodeStatus)status;

            bool bHide = nodeStatus.IsHidden;
            bool bRecursive = nodeStatus.IsRecursive;

            nodeStatus.node.ChangeStatusParamNode(bHide, bRecursive);
        }
        #endregion

        #region public properties
        public HMIData ParamStatusPty
        {
            get { return m_ParamStatus; }
            set { m_ParamStatus = value; }
        }
        #endregion

        public int GetTreePosition()
        {
            return m_ParamStatus.GetPosition();
        }

        public bool IsShared()
        {
            return m_bShared;
        }

        public void SetShared(bool bShared)
        {
            m_bShared = bShared;
        }

        /// <summary>
        /// Sharing is decided only by the record's IsSameIdent comparison with the given name.
        /// </summary>
        public bool CanBeShared(string strName)
        {
            return m_ParamStatus.IsSameIdent(strName);
        }
    }

    /// <summary>
    /// Carries the target node and both flags in one object for ProcessNodeHandle.
    /// </summary>
    public class NodeStatus
    {
        public bool IsRecursive;
        public bool IsHidden;
        public HMINode node;

        public NodeStatus()
        {
        }
    }
}
