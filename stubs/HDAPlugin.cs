// Stand-in for the data-source plug-in that the server hands its work to, with only the members
// AppWrapper calls. Its browser serves the item ids listed in items.txt beside the assembly; it
// holds no history, so no read is ever pending in it.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace HDAPlugin
{
    public enum PluginUse
    {
        Server
    }

    public enum BrowseDirection
    {
        Up = 1,
        Down = 2,
        Direct = 3
    }

    public delegate void OnDataChange(uint dwTransactionID, int hrStatus, uint dwNumItems, IntPtr pItemValues,
        IntPtr phrErrors);

    public delegate void OnReadComplete(uint dwTransactionID, int hrStatus, uint dwNumItems, IntPtr pItemValues,
        IntPtr phrErrors);

    public delegate void OnReadModifiedComplete(uint dwTransactionID, int hrStatus, uint dwNumItems,
        IntPtr pItemValues, IntPtr phrErrors);

    public delegate void OnReadAttributeComplete(uint dwTransactionID, int hrStatus, uint hClient, uint dwNumItems,
        IntPtr pAttributeValues, IntPtr phrErrors);

    public delegate void OnCancelComplete(int dwCancelID);

    public delegate void CoInitForThread();

    public class AppPlugin
    {
        internal OnReadComplete ReadComplete;
        internal OnReadModifiedComplete ReadModifiedComplete;
        internal OnReadAttributeComplete ReadAttributeComplete;
        internal OnDataChange DataChange;
        internal OnCancelComplete CancelComplete;
        internal CoInitForThread InitThread;
        internal bool Running;

        public AppPlugin(PluginUse use)
        {
            Running = true;
        }

        public void DefineCallbacks(OnReadComplete readComplete, OnReadModifiedComplete readModifiedComplete,
            OnReadAttributeComplete readAttributeComplete, OnDataChange dataChange, OnCancelComplete cancelComplete,
            CoInitForThread initThread)
        {
            ReadComplete = readComplete;
            ReadModifiedComplete = readModifiedComplete;
            ReadAttributeComplete = readAttributeComplete;
            DataChange = dataChange;
            CancelComplete = cancelComplete;
            InitThread = initThread;
        }

        public void UndefineCallbacks()
        {
            DefineCallbacks(null, null, null, null, null, null);
        }

        public void ShutdownSignal()
        {
            Running = false;
        }

        public int CancelAsyncRead(int dwCancelID)
        {
            // E_FAIL: no read with this id is pending here.
            return -2147467259;
        }
    }

    public class AppBrowser
    {
        private const int S_OK = 0;
        private const int S_FALSE = 1;
        private const int E_FAIL = -2147467259;
        private const int E_INVALIDARG = -2147024809;
        private const uint OPCHDA_ITEMID = 13;
        private const int OPCHDA_EQUAL = 1;
        private const int OPCHDA_NOTEQUAL = 6;

        private string[] m_items = new string[0];
        private string m_position = "";

        /// <summary>
        /// Keeps the items that pass every filter. A filter compares the item id with a text in
        /// which * stands for any run of characters; a filter on another attribute or with another
        /// operator gets E_INVALIDARG, and the result is then S_FALSE.
        /// </summary>
        public int CreateBrowser(uint[] attrIds, int[] operators, object[] filters, ref int[] errors)
        {
            string folder = Path.GetDirectoryName(typeof(AppBrowser).Assembly.Location);
            string[] items = File.ReadAllLines(Path.Combine(folder, "items.txt"))
                .Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
            int hr = S_OK;
            errors = new int[attrIds.Length];
            for (int i = 0; i < attrIds.Length; i++)
            {
                string pattern = filters[i] as string;
                if (attrIds[i] != OPCHDA_ITEMID || (operators[i] != OPCHDA_EQUAL && operators[i] != OPCHDA_NOTEQUAL)
                    || pattern == null)
                {
                    errors[i] = E_INVALIDARG;
                    hr = S_FALSE;
                    continue;
                }

                Regex match = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$");
                bool equal = operators[i] == OPCHDA_EQUAL;
                items = items.Where(id => match.IsMatch(id) == equal).ToArray();
            }

            m_items = items;
            return hr;
        }

        public int ChangeBrowsePosition(BrowseDirection dir, string branch)
        {
            string target;
            switch (dir)
            {
                case BrowseDirection.Up:
                    if (m_position.Length == 0)
                    {
                        return E_FAIL;
                    }

                    target = m_position.Substring(0, Math.Max(0, m_position.LastIndexOf('.')));
                    break;
                case BrowseDirection.Down:
                    target = FullName(branch);
                    if (branch.Length == 0 || !IsBranch(target))
                    {
                        return E_INVALIDARG;
                    }

                    break;
                case BrowseDirection.Direct:
                    target = branch;
                    if (target.Length > 0 && !IsBranch(target))
                    {
                        return E_INVALIDARG;
                    }

                    break;
                default:
                    return E_INVALIDARG;
            }

            m_position = target;
            return S_OK;
        }

        public int GetItemID(string node, ref string itemId)
        {
            string full = FullName(node);
            if (!IsBranch(full) && !m_items.Contains(full))
            {
                return E_INVALIDARG;
            }

            itemId = full;
            return S_OK;
        }

        public int GetBranchPosition(ref string branchPos)
        {
            branchPos = m_position;
            return S_OK;
        }

        private string FullName(string node)
        {
            return m_position.Length == 0 ? node : m_position + "." + node;
        }

        private bool IsBranch(string path)
        {
            return m_items.Any(id => id.StartsWith(path + ".", StringComparison.Ordinal));
        }
    }
}
