/*
 * Shows Active Directory objects as a tree that loads lazily. LoadData sets the directory helper
 * and reads the topmost organizational units on the calling thread, replacing the placeholder
 * loading item with one root per unit. Each organizational unit node gets its own placeholder
 * child so it can be expanded; its first expansion reads the children on a background thread and
 * adds them through the Dispatcher, filtered by ObjectTypeFilter. Node images come from resource
 * names chosen by the interfaces an object implements.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using NorriRix.ActiveDirectory;

namespace NorriRix.Controls
{
    public partial class AdObjectsTreeView
    {
        /// <summary>
        /// Source tag passed to the logger when reading children fails.
        /// </summary>
        private static readonly string _logContext = "AdObjectsTreeView";

        private IActiveDirectoryHelper _activeDirectory;
        /// <summary>
        /// Keyed by exact runtime type: types absent from the map are shown and types mapped to
        /// false are hidden. Only children read on expansion are filtered; roots added through
        /// LoadDataInternal or AddRootObject are not.
        /// </summary>
        private readonly IDictionary<Type, bool> _objectTypeFilter = new Dictionary<Type, bool>();
        /// <summary>
        /// Shown until data is loaded; LoadDataInternal removes it only after the directory query
        /// returns, so an exception from that query leaves it in place.
        /// </summary>
        private readonly ImageTreeViewItem _loaderItem = new ImageTreeViewItem("loader", "loader", "loading...");

        public AdObjectsTreeView()
        {
            InitializeComponent();

            // add a loading item
            treeView.Items.Add(_loaderItem);
        }

        #region LoadData
        /// <summary>
        /// Builds an AdHelper for the given address and loads at once, so the call blocks while the
        /// topmost units are read.
        /// </summary>
        public void LoadData(string ipAddress)
        {
            _activeDirectory = new AdHelper(new Logging(), ipAddress);
            LoadDataInternal();
        }

        /// <summary>
        /// Same as above, with explicit credentials handed to AdHelper.
        /// </summary>
        public void LoadData(string ipAddress, string username, SecureString password)
        {
            _activeDirectory = new AdHelper(new Logging(), ipAddress, username, password);
            LoadDataInternal();
        }

        /// <summary>
        /// Uses a caller-supplied helper, which must not be null.
        /// </summary>
        public void LoadData(IActiveDirectoryHelper adHelper)
        {
            if (adHelper == null)
            {
                throw new ArgumentNullException("adHelper");
            }

            _activeDirectory = adHelper;
            LoadDataInternal();
        }
        #endregion
        #region Public properties
        public IDictionary<Type, bool> ObjectTypeFilter
        {
            get { return _objectTypeFilter; }
        }

        public IAdObject SelectedObject
        {
            get { return null; }
        }
        #endregion

        #region Public methods
        public void Clear()
        {

        }

        public void Refresh()
        {

        }

        public void AddRootObject(IAdObject obj)
        {
            treeView.Items.Add(CreateItem(obj));
        }
        #endregion

        #region Utility methods
        /// <summary>
        /// An entry for a base type does not match a subclass, since the lookup uses the object's
        /// exact type. This runs on the loader thread, reading the shared filter map.
        /// </summary>
        private bool CanBeAdded(IAdObject obj)
        {
            Type objType = obj.GetType();

            return !ObjectTypeFilter.ContainsKey(objType) || ObjectTypeFilter[objType];
        }

        /// <summary>
        /// Unit nodes get a placeholder child so WPF draws an expander before any children are
        /// known; item_Expanded replaces it with the real ones.
        /// </summary>
        private ImageTreeViewItem CreateItem(IAdObject obj)
        {
            ImageTreeViewItem newItem = new ImageTreeViewItem(
                GetResourceNameForAdObject(obj, false),
                GetResourceNameForAdObject(obj, true),
                obj.DisplayName)
            {
                AdObject = obj,
            };
            if (obj is IOrganizationalUnit)
            {
                newItem.Items.Add(new ImageTreeViewItem("loader", "loader", "loading..."));
            }
            newItem.Expanded += item_Expanded;

            return newItem;
        }

        private void LoadDataInternal()
        {
            IEnumerable<IOrganizationalUnit> topmostOus = _activeDirectory.GetTopmostOrganizationalUnits();
            treeView.Items.Remove(_loaderItem);
            foreach (IOrganizationalUnit ou in topmostOus)
            {
                AddRootObject(ou);
            }
            
        }

        /// <summary>
        /// Checks run in order and a later match overwrites an earlier one, so an object
        /// implementing several interfaces gets the last matching name. A computer gives computer,
        /// or computer_wait for the wait variant; an object matching none gives an empty name, or
        /// just _wait.
        /// </summary>
        private static string GetResourceNameForAdObject(IAdObject obj, bool useWaitImage)
        {
            string resourceName = string.Empty;
            if (obj is IOrganizationalUnit)
            {
                resourceName = "FolderOpened_Yellow";
            }
            if (obj is IComputer)
            {
                resourceName = "computer";
            }
            if (obj is IUser)
            {
                resourceName = "User1";
            }
            if (obj is IGroup)
            {
                resourceName = "molecule1";
            }

            if (useWaitImage)
            {
                resourceName += "_wait";
            }
            return resourceName;
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// Expanded bubbles up from nested items, so marking it handled keeps each ancestor's
        /// handler from running for a child's expansion.
        /// </summary>
        private void item_Expanded(object sender, RoutedEventArgs e)
        {
            ImageTreeViewItem treeItem = (ImageTreeViewItem)sender;
            // ContainsData is set when loading starts, so expanding again while the children are
            // still loading does not start another load.
            if (treeItem.ContainsData == false)
            {
                // ContainsData is never reset, so a node loads once; one whose load failed keeps
                // what was read.
                treeItem.ContainsData = true;
                treeItem.ShowWaitImage = true;
                // Removes the placeholder before the real children arrive.
                treeItem.Items.Clear();

                // A background thread does not keep the process alive on exit. Each child is
                // created and added on the UI thread through Dispatcher.Invoke, because WPF
                // elements belong to the thread that made them.
                Thread thread = new Thread(() =>
                {
                    // A directory that can't be read ends the load with the children read so
                    // far; the error is logged, as nothing else would catch it on this thread.
                    try
                    {
                        IAdObject localObject = treeItem.AdObject;
                        if (localObject is IOrganizationalUnit ou)
                        {
                            foreach (IAdObject obj in ou.Children)
                            {
                                if (CanBeAdded(obj))
                                {
                                    IAdObject copy = obj;
                                    Dispatcher.Invoke(new Action(() => treeItem.Items.Add(CreateItem(copy))));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        new Logging().Error(_logContext, "Failed to read the children of {0}: {1}", treeItem.Text, ex);
                    }

                    // Runs after both success and failure, so the wait image is always cleared.
                    Dispatcher.Invoke(new Action(() => treeItem.ShowWaitImage = false));
                }) { IsBackground = true };

                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            e.Handled = true;
        }
        #endregion
    }
}
