namespace HPConsoleUICommon
{
    /// <summary>
    /// One shared folder of the server in the folder tree, shown by its name.
    /// </summary>
    public class ServerFolderTreeNode
    {
        private readonly string m_name;

        public ServerFolderTreeNode(string name)
        {
            m_name = name;
        }

        public string Name
        {
            get { return m_name; }
        }

        public override string ToString()
        {
            return m_name;
        }
    }
}
