/*
 * Provides tag controls that render trees on the page through client-side script. XTreeView writes
 * a div and registers its script file. It then sends the whole tree to the script as nested lists
 * built by GetNodeScriptData, along with display options and the names of script event handlers.
 * Nodes reach it either from an ITreeNode assigned to DataSource or from TreeNode tags written
 * inside it. Each such tag adds itself to the ChildNodes of an enclosing ITreeNode. NavTreeNode
 * replaces the plain text data with an object carrying page, URL and target, and NavTreeView
 * passes a default target to its script.
 */
using System;
using System.Collections;
using Carpa.Data;
using Carpa.Web.Script.UI;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Tags
{
    /// <summary>
    /// 无限级复选框树控件
    /// </summary>
    public class XTreeView : WebControlEx, ITreeNode
    {
        //CssClass
        private const string cTreeView = "TreeView";

        /// <summary>
        /// Top-level nodes sent to the script. Nested TreeNode tags fill it, and InitScript adds
        /// nodes from the data source.
        /// </summary>
        private TreeNodeCollection childNodes = new TreeNodeCollection();
        /// <summary>
        /// Optional tree whose nodes are merged into childNodes during InitScript.
        /// </summary>
        private ITreeNode dataSource;//数据源
        /// <summary>
        /// True by default, unlike the other flags, and sent to the script as is.
        /// </summary>
        private bool parentNodeShowCheckBox = true;
        private bool showRootNode;
        private bool showCheckBoxes;
        private string icon;
        /// <summary>
        /// Each event field holds the name of a script handler, which InitScript registers under a
        /// fixed client event name.
        /// </summary>
        private string onSelectionChanged;//树节菜单项点击事件
        private string onTreeNodeClick;//树节点点击事件
        private string onGetNodeDisplayText;
        private string onTreeNodeDblClick;//树节点双击事件
        private string onExpandedClick;//展开节点事件
        private string onCheckBoxClick;//树节点checkBox点击事件
        #region 重写

        protected override String GetCssClass()
        {
            return cTreeView;
        }

        protected override String GetScriptNamespace()
        {
            return "Narnia.Tags";
        }

        protected override String GetScriptTypeName()
        {
            return "XTreeView";
        }
        #endregion

        protected override void BeginRender(HtmlTextWriter writer)
        {
            base.BeginRender(writer);
            writer.WriteBeginDiv();
        }
        /// <summary>
        /// The closing div is written before InvokeBody, so whatever the body writes follows the
        /// div rather than appearing inside it.
        /// </summary>
        protected override void EndRender(HtmlTextWriter writer)
        {
            base.EndRender(writer);
            writer.WriteEndTag();   //DIV
            base.InvokeBody(writer);
        }

        #region 属性
        public TreeNodeCollection ChildNodes
        {
            get
            {
                return this.childNodes;
            }
        }

        /// <summary>
        /// Returns null so the control adds no entry of its own; its script data consists only of
        /// its children's lists.
        /// </summary>
        public object GetScriptData()
        {
            return null;
        }

        /// <summary>
        /// The setter stores two less than the value given; for example, 200 becomes 198. The
        /// getter returns that stored value, so reading back after setting gives a smaller number.
        /// </summary>
        public int Width
        {
            get
            {
                return this.Style.Width;
            }
            set
            {
                this.Style.Width = value - 2;
            }
        }

        /// <summary>
        /// Same two-unit reduction as Width: setting 100 stores and returns 98.
        /// </summary>
        public int Height
        {
            get
            {
                return this.Style.Height;
            }
            set
            {
                this.Style.Height = value - 2;
            }
        }

        /// <summary>
        /// 数据源 
        /// </summary>
        public ITreeNode DataSource
        {
            get
            {
                return dataSource;
            }
            set
            {
                this.dataSource = value;
            }
        }

        /// <summary>
        /// 是否显示复选框
        /// </summary>
        public bool ShowCheckBoxes
        {
            get
            {
                return this.showCheckBoxes;
            }
            set
            {
                this.showCheckBoxes = value;
            }
        }
        /// <summary>
        /// 是否显示根节点
        /// </summary>
        public bool ShowRootNode
        {
            get
            {
                return this.showRootNode;
            }
            set
            {
                this.showRootNode = value;
            }
        }
        /// <summary>
        /// 选择项目改变事件
        /// </summary>
        public string OnSelectionChanged
        {
            get
            {
                return this.onSelectionChanged;
            }
            set
            {
                this.onSelectionChanged = value;
            }
        }
        /// <summary>
        /// 树节点点击事件
        /// </summary>
        public string OnTreeNodeClick
        {
            get
            {
                return this.onTreeNodeClick;
            }
            set
            {
                this.onTreeNodeClick = value;
            }
        }
        /// <summary>
        /// 树节点双击事件
        /// </summary>
        public string OnTreeNodeDblClick
        {
            get
            {
                return this.onTreeNodeDblClick;
            }
            set
            {
                this.onTreeNodeDblClick = value;
            }
        }
        /// <summary>
        /// 展开事件
        /// </summary>
        public string OnExpandedClick
        {
            get
            {
                return this.onExpandedClick;
            }
            set
            {
                this.onExpandedClick = value;
            }
        }
        /// <summary>
        /// 树节点复选框点击事件
        /// </summary>
        public string OnTreeNodeCheckBoxClick
        {
            get
            {
                return this.onCheckBoxClick;
            }
            set
            {
                this.onCheckBoxClick = value;
            }
        }
        /// <summary>
        /// 从数据源取出数据后，如有需要重新改变节点文本，则可通过此方法进行设置
        /// </summary>
        public string OnGetNodeDisplayText
        {
            get
            {
                return this.onGetNodeDisplayText;
            }
            set
            {
                this.onGetNodeDisplayText = value;
            }
        }
        /// <summary>
        /// 图片
        /// </summary>
        public string Icon
        {
            get
            {
                return this.icon;
            }

            set
            {
                this.icon = value;
            }
        }
        /// <summary>
        /// 父节点是否带复选框
        /// </summary>
        public bool ParentNodeShowCheckBox
        {
            get
            {
                return parentNodeShowCheckBox;
            }
            set
            {
                parentNodeShowCheckBox = value;
            }
        }
        #endregion

        protected override void InitScript()
        {
            base.InitScript();
            Page.RegisterScriptResourceInclude("Tags/XTreeView.js");

            if (dataSource != null)
            {
                // With showRootNode set, the data source itself becomes a single top node and the
                // flag is cleared. The script therefore receives false and draws that node as an
                // ordinary top node. Otherwise only the data source's children are added.
                if (this.showRootNode)
                {
                    this.childNodes.Add(dataSource);
                    this.showRootNode = false;
                }
                else
                {
                    foreach (ITreeNode node in dataSource.ChildNodes)
                    {
                        this.childNodes.Add(node);
                    }
                }
            }
            // Options are sent after childNodes is complete, including the flag that may have been
            // cleared above.
            AddScriptProperty("parentNodeShowCheckBox", parentNodeShowCheckBox, true);
            AddScriptProperty("showRootNode", this.showRootNode, false);
            AddScriptProperty("showCheckBoxes", this.showCheckBoxes, false);
            // The icon is sent only when set, converted to a resource URL through the page.
            if (!String.IsNullOrEmpty(this.icon))
            {
                AddScriptProperty("icon", Page.GetWebResourceUrl(this.icon));
            }
            // Walks childNodes, which now holds both tag-declared nodes and data source nodes.
            AddScriptProperty("dataSource", GetNodeScriptData(this));
            //事件
            AddScriptEvent("selectionChanged", this.onSelectionChanged);
            AddScriptEvent("treeNodeClick", this.onTreeNodeClick);
            AddScriptEvent("treeNodeDblClick", this.onTreeNodeDblClick);
            AddScriptEvent("nodeExpandedClick", this.onExpandedClick);
            AddScriptEvent("treeNodeCheckBoxClick", this.onCheckBoxClick);
            AddScriptEvent("getNodeDisplayText", this.onGetNodeDisplayText);
        }

        /// <summary>
        /// 获得节点的脚本数据（各节点的名称和值）
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public static object GetNodeScriptData(ITreeNode node)
        {
            // Builds one list per node: the node's own script data first when it is not null, then
            // one nested list per child, recursing down to the leaves. For example, a node A with
            // leaf children B and C gives [A, [B], [C]].
            ArrayList list = new ArrayList();
            object scriptData = node.GetScriptData();
            if (scriptData != null)
            {
                list.Add(scriptData);
            }
            foreach (ITreeNode nodeChild in node.ChildNodes)
            {
                list.Add(GetNodeScriptData(nodeChild));
            }
            return list;
        }
    }

    /// <summary>
    /// Tag for one tree node. It requires Text, adds itself to an enclosing ITreeNode's ChildNodes,
    /// then runs its body so nested node tags add themselves to this node.
    /// </summary>
    public class TreeNode : Tag, ITreeNode
    {
        private TreeNodeCollection childNodes = new TreeNodeCollection();
        private string text;

        public override void DoTag(HtmlTextWriter writer)
        {
            // A null Text throws MissingAttributeException; an empty string is accepted.
            if (this.text == null)
            {
                throw new MissingAttributeException("Text");
            }


            ITreeNode parentNode = (ITreeNode)this.FindAncestorWithType(typeof(ITreeNode));
            // Used outside any ITreeNode, the tag throws a ScriptTagException rather than being
            // dropped.
            if (parentNode == null)
            {
                throw new ScriptTagException("这个标签只能作为 ITreeNode 标签的子标签");
            }
            // Registration happens before InvokeBody, and child tags go into this node's own
            // collection.
            parentNode.ChildNodes.Add(this);
            InvokeBody(writer);
        }


        public TreeNodeCollection ChildNodes
        {
            get
            {
                return childNodes;
            }
        }

        /// <summary>
        /// Plain nodes send just their text. Overriding this changes what appears as the first
        /// entry of the node's list.
        /// </summary>
        public virtual object GetScriptData()
        {
            return this.text;
        }

        public string Text
        {
            get
            {
                return this.text;
            }
            set
            {
                this.text = value;
            }
        }
    }

    /// <summary>
    /// 具有导航功能项目的树节点控件
    /// </summary>
    public class NavTreeView : Carpa.Web.Script.UI.TreeView
    {
        private string defaultTarget;

        protected override String GetScriptTypeName()
        {
            return "NavTreeView";
        }

        /// <summary>
        /// The base script setup runs first, then defaultTarget is added; the field is null unless
        /// DefaultTarget was set.
        /// </summary>
        protected override void InitScript()
        {
            base.InitScript();
            AddScriptProperty("defaultTarget", this.defaultTarget);
        }

        /// <summary>
        /// 默认显示目标
        /// </summary>
        public string DefaultTarget
        {
            get
            {
                return this.defaultTarget;
            }
            set
            {
                this.defaultTarget = value;
            }
        }

    }

    public class NavTreeNode : TreeNode
    {
        /// <summary>
        /// Carries a node's text, page, URL and target as public fields for the script side.
        /// </summary>
        public class _ScriptNavTreeNode
        {
            public string _text;
            public string showPage;
            public string navUrl;
            public string target;

            public _ScriptNavTreeNode(string text, string showPage, string navUrl, string target)
            {
                _text = text;
                this.showPage = showPage;
                this.navUrl = navUrl;
                this.target = target;
            }
        }

        private string showPage;
        private string navUrl;
        private string target;

        /// <summary>
        /// Replaces the plain text with a _ScriptNavTreeNode, so in GetNodeScriptData the first
        /// entry of this node's list is that object.
        /// </summary>
        public override object GetScriptData()
        {
            return new _ScriptNavTreeNode(this.Text, showPage, navUrl, target);
        }

        /// <summary>
        /// 目页地址
        /// </summary>
        public string ShowPage
        {
            get
            {
                return this.showPage;
            }
            set
            {
                this.showPage = value;
            }
        }
        /// <summary>
        /// 导航地址
        /// </summary>
        public string NavUrl
        {
            get
            {
                return this.navUrl;
            }
            set
            {
                this.navUrl = value;
            }
        }
        /// <summary>
        /// 显示目标
        /// </summary>
        public string Target
        {
            get
            {
                return this.target;
            }
            set
            {
                this.target = value;
            }
        }
    }
}
