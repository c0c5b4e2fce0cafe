/*
 * Lists the server's shared folders as tree nodes for a tree view. On its first read,
 * ServerFolders creates the collection and fills it through reReadFolders. That method asks the
 * remote service for share names and rebuilds the collection with one node per name. Because the
 * collection is observable, bound views update when it is refilled.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace HPConsoleUICommon
{
    /// <summary>
    /// Interaction logic for WHSSharedFolderTreeControl.xaml
    /// </summary>
	public partial class WHSSharedFolderTreeControl : UserControl
	{
        private ObservableCollection<ServerFolderTreeNode> _serverFolders;
        public WHSSharedFolderTreeControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Expects _serverFolders to exist, which the ServerFolders getter ensures on its first
        /// read.
        /// </summary>
        public void reReadFolders()
        {
            HpmssService.IHpmssServiceRemote whs = HpmssService.ServiceRemoteAccess.GetRemoteHpmssService();
            string[] sharedFolders = whs.GetShares();
            // Clearing and refilling the same collection instance keeps existing bindings attached
            // to it.
            _serverFolders.Clear();
            ServerFolderTreeNode node;
            foreach (string folder in sharedFolders)
            {
                node = new ServerFolderTreeNode(folder);
                _serverFolders.Add(node);
            }
        }

        public ObservableCollection<ServerFolderTreeNode> ServerFolders
        {
            get
            {
                if (_serverFolders == null)
                {
                    _serverFolders = new ObservableCollection<ServerFolderTreeNode>();
                    // The first read therefore makes a remote call to the service.
                    reReadFolders();
                }
                return _serverFolders;
            }
        }
		
		public TreeView Tree
		{
			get
			{
				return availableFoldersTreeView;
			}
		}

        public ServerFolderTreeNode getSelectedFolder()
        {
            if (availableFoldersTreeView == null) return null;
            // Returns null when nothing is selected or when the selected item is not a
            // ServerFolderTreeNode.
            return availableFoldersTreeView.SelectedItem as ServerFolderTreeNode;
        }
	}
}
