namespace FastCat.Views.MainViews
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.DataGridView DGVUSBList;
        private System.Windows.Forms.DataGridViewTextBoxColumn DGVUSBList_InstanceID;
        private System.Windows.Forms.DataGridViewTextBoxColumn DGVUSBList_Status;
        private System.Windows.Forms.ContextMenuStrip CMS_DGVUSBList;
        private System.Windows.Forms.ToolStripMenuItem 刷新ToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem 详细ToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem 启用ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 禁用ToolStripMenuItem;
        private System.Windows.Forms.MenuStrip MSMain;
        private System.Windows.Forms.ToolStripMenuItem 查看ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 检查更新ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 帮助ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 加入Q群ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 打开官网ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 关于ToolStripMenuItem;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.Panel panel1;

        public MainForm()
        {
            InitializeComponent();
        }
    }
}
