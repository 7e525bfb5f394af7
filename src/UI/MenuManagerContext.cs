/*
 * Backs a WPF menu editor that lets the user arrange plugin functions into ribbon groups, stacked
 * panels and sub-functions for each supported product, and stores each arrangement as XML. The
 * constructor builds the product list. OnLoaded fills each product's pool of unplaced plugins from
 * local files, adding server data when it can be fetched, and then moves the plugins named in the
 * stored menu XML into a tree of groups. OnClosed writes every editable tree back. In between, the
 * commands and the IDropTarget handlers move items between the tree and the product's
 * NotInMenuPlugins pool: DragOver decides which drops are offered and Drop carries them out. The
 * selected Product is the shared state for every command and drop handler, and a product whose
 * menu is set by organization settings is treated as read-only throughout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using GongSolutions.Wpf.DragDrop;
using Microsoft.VisualBasic;
using rensaRen.Enums;
using rensaRen.Infrastructure;
using rensaRen.Models.MenuManager;
using rensaRen.Models.PluginManager;
using rensaRen.Utils;
using rensaRen.Web;
using rensaRen.Web.Dto;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace rensaRen.UI
{
    /// <summary>
    /// View model for the menu editor window; it also acts as the drop handler for the window's
    /// tree, so every drag and drop on the tree is decided and applied here.
    /// </summary>
    internal class MenuManagerContext : ObservableObject, IDropTarget
    {
        /// <summary>
        /// Owning window; used to scroll the tree after a group is added and to switch the drag
        /// adorner on its TvMenu tree.
        /// </summary>
        private readonly MenuManagerWindow _parentWindow;
        /// <summary>
        /// Product to select once loading finishes; null leaves the choice to the user.
        /// </summary>
        private readonly ProductFor? _initialProduct;
        /// <summary>
        /// Set at the start of OnLoaded, before any await, so a second Loaded call returns at once
        /// even while the first is still waiting for the server.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Incremented by every running-state check; a check whose number no longer matches was
        /// overtaken by a newer selection and throws its answer away.
        /// </summary>
        private int _productCheckVersion;
        /// <summary>
        /// Starts true so the window shows its busy state from construction until the finally block
        /// of OnLoaded clears it.
        /// </summary>
        private bool _isLoading = true;

        public MenuManagerContext(MenuManagerWindow parentWindow, ProductFor? initialProduct = null)
        {
            _parentWindow = parentWindow;
            _initialProduct = initialProduct;

            Products = new List<Product>();
            var productStorage = new SupportedProducts.Products.ProductStorage();
            // Every ProductFor value except Renga becomes a candidate product.
            foreach (ProductFor productFor in Enum.GetValues(typeof(ProductFor)).OfType<ProductFor>())
            {
                if (productFor == ProductFor.Renga)
                    continue;

                var p = new Product(productFor);
                // Each external version string returned by the storage becomes one ProductVersion
                // of this product.
                foreach (var productVersion in productStorage.GetExternalVersions(p.Name, false))
                {
                    var version = new ProductVersion(productVersion);
                    p.Versions.Add(version);
                }

                // Products with no versions are left out entirely, so they get no tree, no running
                // check and no save on close. Only the products kept here are subscribed, so their
                // IsEmptyMenu changes refresh the warning text.
                if (p.Versions.Any())
                {
                    p.PropertyChanged += ProductOnPropertyChanged;
                    Products.Add(p);
                }
            }

            // Filled before any menu XML is read, because LoadMenu resolves each group's
            // SwitchableMenu attribute against this list.
            RevitSwitchableMenuNames = new List<SwitchableMenuItem>();
            FillSwitchableMenuItems();
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                // Raises a change only when the value actually flips, so repeated sets from the
                // commands cause no extra notifications.
                if (_isLoading == value)
                    return;
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        public List<Product> Products { get; }

        private Product _product;

        /// <summary>
        /// Currently edited product; every command, drag handler and removal works against it, so
        /// changing it redirects all of them.
        /// </summary>
        public Product Product
        {
            get => _product;
            set
            {
                if (_product == value)
                    return;
                _product = value;
                // The dependent read-only properties are computed from Product, so their change
                // notifications are raised here by hand.
                OnPropertyChanged(nameof(Product));
                OnPropertyChanged(nameof(IsProductSelected));
                OnPropertyChanged(nameof(IsVisibleAutocadAdditionalOptions));
                OnPropertyChanged(nameof(ProductRunningMessage));
                // Started without awaiting: the setter returns at once and the result arrives
                // later through IsProductRunning.
                _ = CheckProductRunningAsync();
            }
        }

        public bool IsProductSelected => Product != null;

        public bool IsVisibleAutocadAdditionalOptions => Product?.ProductFor == ProductFor.AutoCAD;

        private bool _isProductRunning;

        public bool IsProductRunning
        {
            get => _isProductRunning;
            private set
            {
                if (_isProductRunning == value)
                    return;
                _isProductRunning = value;
                OnPropertyChanged(nameof(IsProductRunning));
            }
        }

        /// <summary>
        /// Formats the h140 text from Language with the product name; returns an empty string when
        /// no product is selected.
        /// </summary>
        public string ProductRunningMessage =>
            Product != null ? string.Format(Language.GetItem("h140"), Product.Name) : string.Empty;

        public bool AutocadRibbon
        {
            // Defaults to true: only a stored value that parses as false turns it off. A missing
            // or unparsable value such as "abc" reads as true, while "False" reads as false.
            get => !(bool.TryParse(RegistryUtils.GetValue("Ribbon"), out var b) && !b);
            set
            {
                // Stored as bool.ToString(), so "True" or "False", which the getter parses back.
                RegistryUtils.SetValue("Ribbon", value.ToString());
            }
        }

        public bool AutocadFloatMenu
        {
            // Defaults to false: only a stored value that parses as true turns it on. Of the four
            // AutoCAD options, only this setter raises a change notification.
            get => bool.TryParse(RegistryUtils.GetValue("FloatMenu"), out var b) && b;
            set
            {
                RegistryUtils.SetValue("FloatMenu", value.ToString());
                OnPropertyChanged(nameof(AutocadFloatMenu));
            }
        }

        public bool AutocadDrawingsInFloatMenu
        {
            // Same opt-in rule as AutocadFloatMenu, kept under its own registry value.
            get => bool.TryParse(RegistryUtils.GetValue("ChkDrwsOnMnu"), out var b) && b;
            set
            {
                RegistryUtils.SetValue("ChkDrwsOnMnu", value.ToString());
            }
        }

        public bool AutocadPalette
        {
            // Same default-on rule as AutocadRibbon: only a value that parses as false reads as
            // false.
            get => !(bool.TryParse(RegistryUtils.GetValue("Palette"), out var b) && !b);
            set
            {
                RegistryUtils.SetValue("Palette", value.ToString());
            }
        }

        private IMenuItem _selectedMenuItem;
        /// <summary>
        /// Tree selection; AddStackedPanelCommand adds its new panel under this item.
        /// </summary>
        public IMenuItem SelectedMenuItem
        {
            get => _selectedMenuItem;
            set
            {
                if (_selectedMenuItem == value)
                    return;
                _selectedMenuItem = value;
                OnPropertyChanged(nameof(SelectedMenuItem));
            }
        }

        /// <summary>
        /// Fixed list of Revit tabs that a group can be attached to; filled once in the
        /// constructor.
        /// </summary>
        public List<SwitchableMenuItem> RevitSwitchableMenuNames { get; }

        /// <summary>
        /// Removes the item passed as the command parameter and returns its plugins to the unplaced
        /// pool.
        /// </summary>
        public ICommand RemoveCommand =>
            new RelayCommand<IMenuItem>(
                menuItem =>
                {
                    try
                    {
                        RemoveMenuItem(menuItem);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), "LanleTro", MessageBoxButton.OK, MessageBoxImage.Hand);
                        ErrorsLogger.AddException(ex);
                    }
                },
                _ =>
                {
                    // The property pattern is false for a null Product, so the command is also
                    // unavailable when nothing is selected.
                    return Product is { IsMenuSetByOrganizationSettings: false };
                });

        public ICommand ClearCommand =>
            new RelayCommand(
                () =>
                {
                    try
                    {
                        // Walks the top-level groups from the end because each RemoveMenuItem call
                        // shrinks Product.Menu; walking forward would skip items.
                        for (int i = Product.Menu.Count - 1; i >= 0; i--)
                        {
                            RemoveMenuItem(Product.Menu[i]);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), "LanleTro", MessageBoxButton.OK, MessageBoxImage.Hand);
                        ErrorsLogger.AddException(ex);
                    }
                },
                _ =>
                {
                    return Product is { IsMenuSetByOrganizationSettings: false };
                });

        public ICommand BuildDefaultMenuCommand =>
            new RelayCommand(
                async () =>
                {
                    try
                    {
                        IsLoading = true;
                        // Empties the current tree first, so every plugin is back in the pool
                        // before the standard menu names them.
                        for (int i = Product.Menu.Count - 1; i >= 0; i--)
                        {
                            RemoveMenuItem(Product.Menu[i]);
                        }

                        // Captured so the standard menu loads into the product that was active
                        // when the command started, even if the selection changes during the
                        // await.
                        var product = Product;
                        var menu = await MenuUtils.GetStandardMenu(Product.ProductFor);
                        LoadMenu(product, menu);
                    }
                    catch (Exception ex)
                    {
                        LocalLogger.Add($"[MENUMANAGER] ERROR building default menu: {ex}");
                        MessageBox.Show(ex.ToString(), "LanleTro", MessageBoxButton.OK, MessageBoxImage.Hand);
                        ErrorsLogger.AddException(ex);
                    }
                    finally
                    {
                        // Cleared even after a failure, so the busy state cannot stay on.
                        IsLoading = false;
                    }
                },
                _ =>
                {
                    return Product is { IsMenuSetByOrganizationSettings: false };
                });

        public ICommand ExportCommand =>
            new RelayCommand(
                () =>
                {
                    try
                    {
                        // The suggested file name is the product enum name followed by " menu",
                        // for example "Revit menu".
                        var sfd = new System.Windows.Forms.SaveFileDialog
                        {
                            OverwritePrompt = true,
                            Filter = "xml|*.xml",
                            AddExtension = true,
                            DefaultExt = "xml",
                            FileName = $"{Product.ProductFor} menu"
                        };
                        if (sfd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                            return;

                        // Exports the live tree, so edits not yet saved on close are included.
                        var xel = GetMenuAsXElement(Product.ProductFor, Product.Menu);
                        xel.Save(sfd.FileName);
                    }
                    catch (Exception ex)
                    {
                        LocalLogger.Add($"[MENUMANAGER] ERROR exporting menu: {ex}");
                        MessageBox.Show(ex.ToString(), "LanleTro", MessageBoxButton.OK, MessageBoxImage.Hand);
                        ErrorsLogger.AddException(ex);
                    }
                });

        public ICommand ImportCommand =>
            new RelayCommand(
                () =>
                {
                    try
                    {
                        var ofd = new System.Windows.Forms.OpenFileDialog
                        {
                            Filter = "xml|*.xml",
                            Multiselect = false,
                            CheckFileExists = true,
                        };
                        if (ofd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                            return;

                        var xel = XElement.Load(ofd.FileName);
                        // A root named for AutoCAD or for Revit must match the selected product. A
                        // root with any other name passes unchecked and is read as a menu for the
                        // current product.
                        if ((xel.Name == "CUI" || xel.Name == "AutoCAD") && Product.ProductFor != ProductFor.AutoCAD
                            || (xel.Name == "CUIRevit" || xel.Name == "Revit") && Product.ProductFor != ProductFor.Revit)
                        {
                            MessageBox.Show(string.Format(Language.GetItem("err23"), Product.ProductFor), "LanleTro", MessageBoxButton.OK, MessageBoxImage.Hand);
                            return;
                        }

                        // The tree is cleared only after the file has loaded and passed the root
                        // check, so an unreadable or rejected file leaves the current menu
                        // untouched.
                        for (int i = Product.Menu.Count - 1; i >= 0; i--)
                        {
                            RemoveMenuItem(Product.Menu[i]);
                        }
                        // LoadMenu takes plugins only from NotInMenuPlugins, so names in the file
                        // that match no unplaced plugin are dropped without notice.
                        LoadMenu(Product, xel);
                    }
                    catch (Exception ex)
                    {
                        LocalLogger.Add($"[MENUMANAGER] ERROR importing menu: {ex}");
                        MessageBox.Show(ex.ToString(), "LanleTro", MessageBoxButton.OK, MessageBoxImage.Hand);
                        ErrorsLogger.AddException(ex);
                    }
                },
                _ =>
                {
                    return Product is { IsMenuSetByOrganizationSettings: false };
                });

        public ICommand AddGroupCommand =>
            new RelayCommand(
                () =>
                {
                    try
                    {
                        // The new group gets the h118 text as its name and is appended at the end,
                        // which is why the tree is then scrolled to the last group.
                        Product.Menu.Add(new MenuGroup { Name = Language.GetItem("h118") });
                        _parentWindow.ScrollTreeViewToLastGroup();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), "LanleTro", MessageBoxButton.OK, MessageBoxImage.Hand);
                        ErrorsLogger.AddException(ex);
                    }
                },
                _ =>
                {
                    return Product is { IsMenuSetByOrganizationSettings: false };
                });

        public ICommand AddStackedPanelCommand =>
            new RelayCommand(
                () =>
                {
                    try
                    {
                        // The panel is added to the selected item and then linked back to it.
                        // canExecute ensures the selection is a MenuGroup of a Revit product.
                        var stackedPanel = new StackedPanel();
                        SelectedMenuItem.Items.Add(stackedPanel);
                        stackedPanel.ParentMenuItem = SelectedMenuItem;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), "LanleTro", MessageBoxButton.OK, MessageBoxImage.Hand);
                        ErrorsLogger.AddException(ex);
                    }
                },
                _ =>
                {
                    return Product is { IsMenuSetByOrganizationSettings: false } &&
                           SelectedMenuItem is MenuGroup && Product.ProductFor == ProductFor.Revit;
                });

        /// <summary>
        /// True while an item is dragged over the tree; set in DragOver and cleared in the finally
        /// block of Drop.
        /// </summary>
        private bool _isDraggingProcess;

        public bool IsDraggingProcess
        {
            get => _isDraggingProcess;
            set
            {
                if (_isDraggingProcess == value)
                    return;
                _isDraggingProcess = value;
                OnPropertyChanged(nameof(IsDraggingProcess));
            }
        }

        /// <summary>
        /// Builds one line from the h120 text for each product whose menu is empty, passing the
        /// product name for both placeholders, and joins the lines with newlines. Returns an empty
        /// string when no menu is empty.
        /// </summary>
        public string EmptyMenuMessage
        {
            get
            {
                var lst = new List<string>();
                foreach (Product product in Products)
                {
                    if (product.IsEmptyMenu)
                    {
                        lst.Add(string.Format(Language.GetItem("h120"), product.Name, product.Name));
                    }
                }

                return string.Join(Environment.NewLine, lst);
            }
        }

        /// <summary>
        /// Recomputed on each read; ProductOnPropertyChanged raises its change whenever any
        /// product's IsEmptyMenu changes.
        /// </summary>
        public bool IsVisibleEmptyMenuMessage => Products.Any(p => p.IsEmptyMenu);

        /// <summary>
        /// Runs once per instance: fetches the published functions, builds each product's pool and
        /// tree, then applies the initial selection.
        /// </summary>
        public async Task OnLoaded()
        {
            if (_isInitialized)
                return;
            _isInitialized = true;
            try
            {
                LocalLogger.Add("[MENUMANAGER] Window loading");

                var publishedPluginDto = new List<PluginDto>();
                try
                {
                    // A failure in creating the client, fetching, or FillCanAddToRibbonProperty is
                    // caught below, and loading continues with local plugin files only.
                    using (var apiClient = await UpdateApiClient.CreateClientAsync(3))
                    {
                        // Unpublished functions are dropped, so a local plugin that matches only
                        // an unpublished entry is built from its local file instead.
                        publishedPluginDto = (await apiClient.GetAllFunctions())
                            .Where(p => p.IsPublished)
                            .ToList();

                        PluginUtils.FillCanAddToRibbonProperty(publishedPluginDto);
                    }
                }
                catch (Exception ex)
                {
                    LocalLogger.Add($"[MENUMANAGER] Failed to get functions from server, using local files only: {ex.GetType().Name}: {ex.Message}");
                    // Reset so that a list assigned before the failure, for example when
                    // FillCanAddToRibbonProperty throws, is not used half-processed.
                    publishedPluginDto = new List<PluginDto>();
                }

                foreach (Product product in Products)
                {
                    // Every product builds its pool and tree from the same server list.
                    LoadMenu(product, publishedPluginDto);
                }

                LocalLogger.Add($"[MENUMANAGER] Menu loaded for {Products.Count} product(s)");

                // Applied only if the user has not already picked a product during loading; an
                // initial value with no matching product leaves Product null.
                if (_initialProduct.HasValue && Product == null)
                {
                    Product = Products.FirstOrDefault(p => p.ProductFor == _initialProduct.Value);
                    LocalLogger.Add($"[MENUMANAGER] Initial product: {_initialProduct.Value}, selected: {Product != null}");
                }
            }
            finally
            {
                // Cleared on success and on failure; exceptions other than the caught server
                // failure still reach the caller.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Writes every product tree except those set by organization settings. An exception ends
        /// the loop and is shown, so products after the failing one keep their previously stored
        /// menu.
        /// </summary>
        public void OnClosed()
        {
            try
            {
                LocalLogger.Add("[MENUMANAGER] Saving menus on close");
                foreach (Product product in Products)
                {
                    if (product.IsMenuSetByOrganizationSettings)
                        continue;

                    MenuUtils.SetMenu(product.ProductFor,
                        GetMenuAsXElement(product.ProductFor, product.Menu));
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Add($"[MENUMANAGER] ERROR saving menus on close: {ex}");
                MessageBox.Show(ex.ToString(), "LanleTro", MessageBoxButton.OK, MessageBoxImage.Hand);
                ErrorsLogger.AddException(ex);
            }
        }

        #region IDropTarget

        /// <summary>
        /// DropHint, DragEnter and DragLeave do nothing: all acceptance logic is in DragOver and
        /// all changes are in Drop.
        /// </summary>
        public void DropHint(IDropHintInfo dropHintInfo)
        {
        }

        public void DragEnter(IDropInfo dropInfo)
        {
        }

        /// <summary>
        /// Decides, for the current mouse position, whether the dragged item may land on the target
        /// and how the drop is drawn. A branch sets Effects only when the move is allowed, and
        /// every early return skips that.
        /// </summary>
        public void DragOver(IDropInfo dropInfo)
        {
            // Read-only menus reject the drag before IsDraggingProcess is set.
            if (Product.IsMenuSetByOrganizationSettings)
                return;

            IsDraggingProcess = true;

            var dragData = dropInfo.Data;
            var targetItem = dropInfo.TargetItem;
            // Dropping an item onto itself is refused.
            if (dragData == targetItem)
            {
                dropInfo.Effects = DragDropEffects.None;
                return;
            }

            // The default drag adorner is turned off for every drag and turned back on below only
            // for plugins without sub-functions.
            _parentWindow.TvMenu.SetValue(GongSolutions.Wpf.DragDrop.DragDrop.UseDefaultDragAdornerProperty, false);

            // Перетаскиваем группу
            if (dragData is MenuGroup)
            {
                if (targetItem is MenuGroup)
                {
                    // Groups can only be reordered at the top level, never nested, so the child
                    // drop is disabled and an insert line is drawn.
                    dropInfo.AcceptChildItem = false;
                    dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                    dropInfo.Effects = DragDropEffects.Move;
                }
            }
            // Перетаскиваем обертку
            else if (dragData is StackedPanel sourceStackedPanel)
            {
                if (targetItem is MenuGroup)
                {
                    // Dropping a panel onto its own group would not move it, so no drop is
                    // offered.
                    if (sourceStackedPanel.ParentMenuItem == targetItem)
                        return;

                    dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                    dropInfo.Effects = DragDropEffects.Move;
                }
                else if (targetItem is StackedPanel || targetItem is Plugin { ParentMenuItem: MenuGroup })
                {
                    // Next to another panel, or next to a plugin sitting directly in a group, the
                    // panel is inserted beside it.
                    dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                    dropInfo.Effects = DragDropEffects.Move;
                }
            }
            // ПЕРЕТАСКИВАЕМ ПЛАГИН
            else if (dragData is Plugin sourcePlugin)
            {
                // Пустая обертка
                if (sourcePlugin.Items.Count == 0)
                    _parentWindow.TvMenu.SetValue(GongSolutions.Wpf.DragDrop.DragDrop.UseDefaultDragAdornerProperty, true);

                // A centre drop into a group, or into a panel that still has room (fewer than 3
                // items), makes the plugin a child of the target.
                if (targetItem is MenuGroup || (targetItem is StackedPanel sp && sp.Items.Count < 3))
                {
                    if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.TargetItemCenter))
                    {
                        // Refused when the plugin is already a direct child of the target, or when
                        // a plugin with sub-functions is aimed at a panel, because panel entries
                        // cannot carry sub-functions.
                        if (sourcePlugin.ParentMenuItem == targetItem ||
                            (targetItem is StackedPanel && sourcePlugin.Items.Count > 0)) // Нельзя так
                            return;

                        dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                        dropInfo.Effects = DragDropEffects.Move;

                        return;
                    }
                }

                // The edges of a panel insert the plugin beside it in the same group. A centre
                // drop on a full panel falls through to here and, not being an edge, is refused.
                if (targetItem is StackedPanel)
                {
                    if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem) ||
                        dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.BeforeTargetItem))
                    {
                        dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                        dropInfo.Effects = DragDropEffects.Move;
                        return;
                    }
                }

                if (targetItem is Plugin targetPlugin)
                {
                    // A centre drop on a plugin that sits directly in a group makes the dragged
                    // plugin its sub-function; a plugin inside a panel cannot take sub-functions.
                    if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.TargetItemCenter) &&
                        (targetPlugin.ParentMenuItem is MenuGroup))
                    {
                        // Refused when the dragged plugin is already that plugin's sub-function or
                        // has sub-functions of its own, which keeps nesting to one level.
                        if (sourcePlugin.ParentMenuItem == targetItem ||
                            sourcePlugin.Items.Count > 0) // Нельзя так
                            return;

                        dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                        dropInfo.Effects = DragDropEffects.Move;
                        return;
                    }

                    if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.BeforeTargetItem) ||
                        dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem))
                    {
                        // A plugin inside a panel that already holds 3 items cannot get a new
                        // sibling.
                        if (targetPlugin.ParentMenuItem is StackedPanel { Items.Count: 3 })
                            return; // Максимум 3
                        // A plugin with sub-functions may only sit beside plugins placed directly
                        // in a group, not beside ones inside a panel or among sub-functions.
                        if (targetPlugin.ParentMenuItem is not MenuGroup && sourcePlugin.Items.Count > 0)
                            return; // Нельзя так

                        dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                        dropInfo.Effects = DragDropEffects.Move;
                    }
                }
            }
        }

        public void DragLeave(IDropInfo dropInfo)
        {
        }

        /// <summary>
        /// Carries out the move that DragOver offered, checking indices and panel capacity again;
        /// IsDraggingProcess is cleared whatever happens.
        /// </summary>
        public void Drop(IDropInfo dropInfo)
        {
            try
            {
                var dragData = dropInfo.Data;
                var targetItem = dropInfo.TargetItem;

                if (dragData is MenuGroup sourceMenuGroup)
                {
                    if (targetItem is MenuGroup targetMenuGroup)
                    {
                        var menu = Product.Menu;
                        // Both groups must be in the current product's top-level list; a missing
                        // group or an identical position ends the drop.
                        int indexSource = menu.IndexOf(sourceMenuGroup);
                        int indexTarget = menu.IndexOf(targetMenuGroup);

                        if (indexSource < 0 || indexTarget < 0 || indexSource == indexTarget)
                            return;

                        // Converts the drop position into the index that Move needs once the
                        // source has been taken out; GetModifyTargetIndexWhenMove shows a worked
                        // example.
                        indexTarget = GetModifyTargetIndexWhenMove(indexSource, indexTarget, menu.Count, dropInfo);

                        if (indexTarget == indexSource)
                            return;

                        menu.Move(indexSource, indexTarget);
                    }
                }
                else
                {
                    // Every non-group target is treated as a menu item, so its parent and children
                    // can be reached the same way.
                    var iMenuItem = (IMenuItem)targetItem;
                    if (dragData is StackedPanel sourceStackedPanel)
                    {
                        if (targetItem is MenuGroup targetMenuGroup)
                        {
                            // Detached from its old group before it is appended at the end of the
                            // new one.
                            sourceStackedPanel.ParentMenuItem.Items.Remove(sourceStackedPanel);
                            sourceStackedPanel.ParentMenuItem = targetMenuGroup;
                            targetMenuGroup.Items.Add(sourceStackedPanel);
                        }
                        else if (targetItem is StackedPanel || targetItem is Plugin)
                        {
                            // Same parent: a reorder within one list, using the same index
                            // adjustment as group moves.
                            if (sourceStackedPanel.ParentMenuItem == iMenuItem.ParentMenuItem)
                            {
                                var items = sourceStackedPanel.ParentMenuItem.Items;
                                int indexSource = items.IndexOf(sourceStackedPanel);
                                int indexTarget = items.IndexOf(iMenuItem);
                                if (indexSource < 0 || indexTarget < 0 || indexSource == indexTarget)
                                    return;
                                indexTarget = GetModifyTargetIndexWhenMove(indexSource, indexTarget, items.Count, dropInfo);
                                if (indexTarget == indexSource)
                                    return;
                                items.Move(indexSource, indexTarget);
                            }
                            else
                            {
                                // Different parent: the insert index comes from the target's own
                                // list, which the source's removal does not shift. An after or
                                // centre position puts the item behind the target; a before
                                // position puts it at the target's index.
                                int index = iMenuItem.ParentMenuItem.Items.IndexOf(iMenuItem);
                                if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem))
                                    index++;
                                else if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.BeforeTargetItem))
                                    { }
                                else
                                    index++;

                                sourceStackedPanel.ParentMenuItem.Items.Remove(sourceStackedPanel);
                                sourceStackedPanel.ParentMenuItem = iMenuItem.ParentMenuItem;
                                iMenuItem.ParentMenuItem.Items.Insert(index, sourceStackedPanel);
                            }
                        }
                    }
                    else if (dragData is Plugin sourcePlugin)
                    {
                        // Unplaced plugins have no parent and live in the product pool, so the
                        // removal goes to whichever list currently holds the plugin.
                        void RemoveFromSource()
                        {
                            if (sourcePlugin.ParentMenuItem == null)
                                Product.NotInMenuPlugins.Remove(sourcePlugin);
                            else
                                sourcePlugin.ParentMenuItem.Items.Remove(sourcePlugin);
                        }

                        // Any drop on a group, or a centre drop into a panel with fewer than 3
                        // items, appends the plugin as a child of the target.
                        if (targetItem is MenuGroup
                            || (targetItem is StackedPanel sp && (sp.Items.Count < 3) //Нельзя больше 3-х
                                && dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.TargetItemCenter)))
                        {
                            RemoveFromSource();
                            sourcePlugin.ParentMenuItem = iMenuItem;
                            iMenuItem.Items.Add(sourcePlugin);
                            if (targetItem is MenuGroup)
                            {
                                // Group children are large; their size stays editable except in
                                // Revit, where group buttons are large and fixed.
                                sourcePlugin.Size = PluginSize.Large;
                                sourcePlugin.IsEnabledChangeSize = Product.ProductFor != ProductFor.Revit;
                            }
                            else
                            {
                                // Panel entries are small and fixed.
                                sourcePlugin.Size = PluginSize.Small;
                                sourcePlugin.IsEnabledChangeSize = false;
                            }
                        }
                        else if (targetItem is StackedPanel)
                        {
                            // The edges of a panel put the plugin beside the panel, either
                            // reordering within the same group or moving it in from another list.
                            if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem) ||
                                dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.BeforeTargetItem))
                            {
                                if (sourcePlugin.ParentMenuItem == iMenuItem.ParentMenuItem)
                                {
                                    var items = sourcePlugin.ParentMenuItem.Items;
                                    int indexSource = items.IndexOf(sourcePlugin);
                                    int indexTarget = items.IndexOf(iMenuItem);
                                    if (indexSource < 0 || indexTarget < 0 || indexSource == indexTarget)
                                        return;
                                    indexTarget = GetModifyTargetIndexWhenMove(indexSource, indexTarget, items.Count, dropInfo);
                                    if (indexTarget == indexSource)
                                        return;
                                    items.Move(indexSource, indexTarget);
                                }
                                else
                                {
                                    // Same index rule as for panels moved in from another parent:
                                    // after or centre means behind the target.
                                    int index = iMenuItem.ParentMenuItem.Items.IndexOf(iMenuItem);
                                    if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem))
                                        index++;
                                    else if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.BeforeTargetItem))
                                    {
                                    }
                                    else
                                        index++;
                                    RemoveFromSource();
                                    sourcePlugin.ParentMenuItem = iMenuItem.ParentMenuItem;
                                    iMenuItem.ParentMenuItem.Items.Insert(index, sourcePlugin);

                                    // The size follows the new parent: large in a group (editable
                                    // except in Revit), small and fixed anywhere else.
                                    if (sourcePlugin.ParentMenuItem is MenuGroup)
                                    {
                                        sourcePlugin.Size = PluginSize.Large;
                                        sourcePlugin.IsEnabledChangeSize = Product.ProductFor != ProductFor.Revit;
                                    }
                                    else
                                    {
                                        sourcePlugin.Size = PluginSize.Small;
                                        sourcePlugin.IsEnabledChangeSize = false;
                                    }
                                }
                            }
                        }
                        else if (targetItem is Plugin)
                        {
                            // A centre drop on a plugin that sits directly in a group nests the
                            // dragged plugin as a large, fixed-size sub-function.
                            if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.TargetItemCenter) &&
                                iMenuItem.ParentMenuItem is MenuGroup)
                            {
                                RemoveFromSource();
                                sourcePlugin.ParentMenuItem = iMenuItem;
                                iMenuItem.Items.Add(sourcePlugin);
                                sourcePlugin.Size = PluginSize.Large;
                                sourcePlugin.IsEnabledChangeSize = false;
                            }
                            else if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.BeforeTargetItem) ||
                                     dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem))
                            {
                                // Reorder among siblings in the same list, using the adjusted move
                                // index.
                                if (sourcePlugin.ParentMenuItem == iMenuItem.ParentMenuItem)
                                {
                                    var items = sourcePlugin.ParentMenuItem.Items;
                                    int indexSource = items.IndexOf(sourcePlugin);
                                    int indexTarget = items.IndexOf(iMenuItem);
                                    if (indexSource < 0 || indexTarget < 0 || indexSource == indexTarget)
                                        return;
                                    indexTarget = GetModifyTargetIndexWhenMove(indexSource, indexTarget, items.Count, dropInfo);
                                    if (indexTarget == indexSource)
                                        return;
                                    items.Move(indexSource, indexTarget);
                                }
                                else
                                {
                                    // Moves the plugin beside a plugin in another list. That
                                    // list's owner may be a group, a panel or a plugin, and this
                                    // decides the size below.
                                    int index = iMenuItem.ParentMenuItem.Items.IndexOf(iMenuItem);
                                    if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem))
                                        index++;
                                    else if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.BeforeTargetItem))
                                    {
                                    }
                                    else
                                        index++;

                                    RemoveFromSource();
                                    sourcePlugin.ParentMenuItem = iMenuItem.ParentMenuItem;
                                    iMenuItem.ParentMenuItem.Items.Insert(index, sourcePlugin);

                                    // Large only when the new parent is a group; entries in a
                                    // panel or among sub-functions become small and fixed.
                                    if (sourcePlugin.ParentMenuItem is MenuGroup)
                                    {
                                        sourcePlugin.Size = PluginSize.Large;
                                        sourcePlugin.IsEnabledChangeSize = Product.ProductFor != ProductFor.Revit;
                                    }
                                    else
                                    {
                                        sourcePlugin.Size = PluginSize.Small;
                                        sourcePlugin.IsEnabledChangeSize = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception during the move is logged, shown and recorded; the tree may be
                // left partly changed.
                LocalLogger.Add($"[MENUMANAGER] ERROR during drag-and-drop: {exception}");
                MessageBox.Show(exception.ToString(), "LanleTro", MessageBoxButton.OK, MessageBoxImage.Hand);
                ErrorsLogger.AddException(exception);
            }
            finally
            {
                // Cleared even when the drop was refused or failed, ending the drag state that
                // DragOver set.
                IsDraggingProcess = false;
            }
        }

        /// <summary>
        /// При перемещении внутри одного списка рассчитывает итоговый индекс вставки
        /// с учетом того, что исходный элемент будет убран из списка.
        /// </summary>
        private int GetModifyTargetIndexWhenMove(int sourceIndex, int targetIndex, int collectionCount, IDropInfo dropInfo)
        {
            // Example with 5 items: moving index 1 after index 3 gives 4, which stays within 0..5,
            // and because 1 < 4 it becomes 3, so Move(1, 3) lands the item right after the former
            // index 3. Moving index 4 before index 1 gives 1, unchanged because 4 > 1.
            int insertionIndex;
            if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem))
                insertionIndex = targetIndex + 1;
            else if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.BeforeTargetItem))
                insertionIndex = targetIndex;
            else
                insertionIndex = targetIndex + 1;

            // Clamped to 0..collectionCount, so an after-last drop cannot point past the end of
            // the list.
            insertionIndex = Math.Max(0, Math.Min(insertionIndex, collectionCount));

            // Removing an earlier source shifts every later item down by one, hence the decrement.
            if (sourceIndex < insertionIndex)
                insertionIndex--;

            return insertionIndex;
        }
        #endregion

        /// <summary>
        /// Asks whether the selected product is running and publishes the answer only if no newer
        /// check has started in the meantime.
        /// </summary>
        private async Task CheckProductRunningAsync()
        {
            var product = Product;
            int checkVersion = ++_productCheckVersion;
            // Reset at once, so the previous product's state is not shown while the new check
            // runs.
            IsProductRunning = false;

            if (product == null)
                return;

            bool isRunning = false;
            try
            {
                isRunning = await RunningProductChecker.IsRunningAsync(product.ProductFor);
            }
            catch (Exception ex)
            {
                // A failed query is logged and treated as not running.
                LocalLogger.Add($"[MENUMANAGER] ERROR checking whether {product.Name} is running: {ex}");
            }

            // Example: selecting A starts check 1 and selecting B starts check 2; when A's query
            // finishes, 1 != 2, so its answer is dropped.
            if (checkVersion != _productCheckVersion)
                return;

            if (isRunning)
                LocalLogger.Add($"[MENUMANAGER] {product.Name} is running, menu changes will apply after its restart");

            IsProductRunning = isRunning;
        }

        private void FillSwitchableMenuItems()
        {
            // Five fixed tab names. "General" must stay, because LoadMenu falls back to it with
            // First, which throws if it is missing.
            RevitSwitchableMenuNames.Add(new SwitchableMenuItem { Name = "General" });
            RevitSwitchableMenuNames.Add(new SwitchableMenuItem { Name = "ACM" });
            RevitSwitchableMenuNames.Add(new SwitchableMenuItem { Name = "View" });
            RevitSwitchableMenuNames.Add(new SwitchableMenuItem { Name = "Manage" });
            RevitSwitchableMenuNames.Add(new SwitchableMenuItem { Name = "Design" });
            foreach (var item in RevitSwitchableMenuNames)
            {
                // Display names are set for each item after all items have been added.
                item.SetDisplayName();
            }
        }

        /// <summary>
        /// Builds the product's pool of unplaced plugins from local files, then moves those named
        /// in the stored menu into the tree.
        /// </summary>
        private void LoadMenu(Product product, List<PluginDto> remotePlugins)
        {
            var notInMenu = new List<Plugin>();
            // Local files are grouped by plugin name, so several version files of one plugin
            // become a single Plugin.
            foreach (var localPluginFilesGroup in PluginUtils.GetLocalPluginFiles(product.ProductFor).GroupBy(p => p.Name))
            {
                Plugin plugin;
                // When a published server entry has the same name, it is used in place of the
                // local file; the first local file in the group supplies the version.
                var dto = remotePlugins.FirstOrDefault(p => p.Name == localPluginFilesGroup.First().Name);
                if (dto != null)
                {
                    plugin = new Plugin(dto, localPluginFilesGroup.First().ProductVersion);
                }
                else
                {
                    plugin = new Plugin(localPluginFilesGroup.First(), product.ProductFor);
                }

                // Plugins that cannot go on a ribbon are left out of both the pool and the tree.
                if (!plugin.CanAddToRibbon)
                    continue;

                // Only files for versions this product actually has are checked, in version order;
                // each one that is switched off adds its version to DisabledVersions.
                foreach (var localFile in localPluginFilesGroup.OrderBy(p => p.ProductVersion)
                             .Where(p => product.Versions.Any(v => v.Name == p.ProductVersion)))
                {
                    var plg = new Plugin(localFile, product.ProductFor);
                    if (plg is { OnOff: false })
                    {
                        plugin.DisabledVersions.Add(plg.AvailableProductVersion);
                    }
                }

                notInMenu.Add(plugin);
            }

            // The pool is filled in DisplayName order.
            foreach (var plugin in notInMenu.OrderBy(p => p.DisplayName))
            {
                product.NotInMenuPlugins.Add(plugin);
            }

            // Загрузка из меню
            var menuXElement = MenuUtils.GetMenu(product.ProductFor, out var isMenuSetByOrganizationSettings);

            // Set before the tree is built; it makes the commands and drag handlers treat this
            // product as read-only.
            product.IsMenuSetByOrganizationSettings = isMenuSetByOrganizationSettings;

            // A null menu from storage leaves every plugin in the pool.
            LoadMenu(product, menuXElement);
        }

        /// <summary>
        /// Rebuilds a tree from XML by pulling named plugins out of NotInMenuPlugins. Because a
        /// pulled plugin leaves the pool, a name repeated later in the XML finds nothing and is
        /// skipped.
        /// </summary>
        private void LoadMenu(Product product, XElement menuXElement)
        {
            if (menuXElement == null)
                return;

            // Only the direct Group children of the root are read; the root's own name is not
            // checked here.
            var menu = menuXElement.Elements("Group");
            foreach (var groupXElement in menu)
            {
                var menuGroup = new MenuGroup
                {
                    Name = groupXElement.Attribute("GroupName")?.Value ?? string.Empty,
                };

                var switchableMenuName = groupXElement.Attribute("SwitchableMenu")?.Value;
                // A missing or unknown SwitchableMenu value falls back to General.
                menuGroup.SwitchableMenuItem = RevitSwitchableMenuNames.FirstOrDefault(m => m.Name == switchableMenuName) ?? RevitSwitchableMenuNames.First(m => m.Name == "General");
                // The tab choice is shown only for Revit, and GetMenuAsXElement writes the
                // attribute only when it is shown.
                menuGroup.IsVisibleSwitchableMenuSelection = product.ProductFor == ProductFor.Revit;
                
                foreach (var xElement in groupXElement.Elements())
                {
                    if (xElement.Name == "StackedPanel")
                    {
                        var stackedPanel = new StackedPanel { ParentMenuItem = menuGroup };
                        foreach (var functionXElement in xElement.Elements("Function"))
                        {
                            // A panel keeps at most 3 plugins. Further Function entries are
                            // ignored, as are names with no matching unplaced plugin.
                            if (stackedPanel.Items.Count == 3)
                                break;
                            var name = functionXElement.Attribute("Name")?.Value;
                            var plugin = product.NotInMenuPlugins.FirstOrDefault(p => p.Name == name);
                            if (plugin != null)
                            {
                                plugin.ParentMenuItem = stackedPanel;
                                plugin.Size = PluginSize.Small;
                                plugin.IsEnabledChangeSize = false;
                                product.NotInMenuPlugins.Remove(plugin);
                                stackedPanel.Items.Add(plugin);
                            }
                        }

                        // Panels that end up empty are not added.
                        if (stackedPanel.Items.Count > 0) menuGroup.Items.Add(stackedPanel);
                    }
                    else if (xElement.Name == "Function")
                    {
                        var name = xElement.Attribute("Name")?.Value;
                        var plugin = product.NotInMenuPlugins.FirstOrDefault(p => p.Name == name);
                        if (plugin != null)
                        {
                            plugin.ParentMenuItem = menuGroup;
                            if (product.ProductFor == ProductFor.Revit)
                            {
                                plugin.Size = PluginSize.Large;
                            }
                            else
                            {
                                var wh = xElement.Attribute("WH")?.Value;
                                // A missing or unparsable WH counts as 32. A value of 32 gives a
                                // large button; any other number, for example 16, gives a small
                                // one.
                                int side = int.TryParse(wh, out var i) ? i : 32;
                                plugin.Size = side == 32 ? PluginSize.Large : PluginSize.Small;
                            }

                            plugin.IsEnabledChangeSize = product.ProductFor != ProductFor.Revit;
                            // Sub-functions are pulled from the pool before the parent itself is
                            // removed from it.
                            foreach (var subXElement in xElement.Elements("SubFunction"))
                            {
                                var subPluginName = subXElement.Attribute("Name")?.Value;
                                var subPlugin = product.NotInMenuPlugins.FirstOrDefault(p => p.Name == subPluginName);
                                if (subPlugin != null)
                                {
                                    subPlugin.ParentMenuItem = plugin;
                                    subPlugin.Size = PluginSize.Large;
                                    subPlugin.IsEnabledChangeSize = false;
                                    product.NotInMenuPlugins.Remove(subPlugin);
                                    plugin.Items.Add(subPlugin);
                                }
                            }

                            product.NotInMenuPlugins.Remove(plugin);
                            menuGroup.Items.Add(plugin);
                        }
                    }
                }

                // Groups are added even when none of their functions matched.
                product.Menu.Add(menuGroup);
            }
        }

        /// <summary>
        /// Writes a tree in the same shape LoadMenu reads: a root named after the product, Group
        /// elements with GroupName and an optional SwitchableMenu, and Function or StackedPanel
        /// children.
        /// </summary>
        private static XElement GetMenuAsXElement(ProductFor product, IEnumerable<MenuGroup> menu)
        {
            // The root is the enum name, for example "AutoCAD" or "Revit", which the import check
            // recognises.
            var result = new XElement(product.ToString());
            foreach (var menuGroup in menu)
            {
                var el = new XElement("Group");
                var name = menuGroup.Name;
                // Groups without a name are saved under the h119 text from Language.
                if (string.IsNullOrEmpty(name))
                    name = Language.GetItem("h119");

                el.SetAttributeValue("GroupName", name);

                if (menuGroup.IsVisibleSwitchableMenuSelection)
                {
                    el.SetAttributeValue("SwitchableMenu", menuGroup.SwitchableMenuItem.Name);
                }

                foreach (var item in menuGroup.Items)
                {
                    if (item is Plugin plugin)
                    {
                        AddPlugin(el, plugin);
                    }
                    else if (item is StackedPanel sp)
                    {
                        var stackedPanelEl = new XElement("StackedPanel");
                        // Only Plugin entries inside a panel are written, each through AddPlugin
                        // like a direct group child.
                        foreach (var obj in sp.Items.OfType<Plugin>())
                        {
                            AddPlugin(stackedPanelEl, obj);
                        }

                        el.Add(stackedPanelEl);
                    }
                }

                result.Add(el);
            }

            return result;
        }

        /// <summary>
        /// Writes one Function element with the plugin's name, its icon side size as WH, and one
        /// SubFunction per nested plugin. Sub-functions carry only their name because LoadMenu
        /// always makes them large.
        /// </summary>
        private static void AddPlugin(XElement xElement, Plugin plugin)
        {
            var functionEl = new XElement("Function");
            functionEl.SetAttributeValue("Name", plugin.Name);
            functionEl.SetAttributeValue("WH", plugin.MenuIconSideSize.ToString());
            foreach (var subPlugin in plugin.Items.OfType<Plugin>())
            {
                var subFunctionEl = new XElement("SubFunction");
                subFunctionEl.SetAttributeValue("Name", subPlugin.Name);
                functionEl.Add(subFunctionEl);
            }

            xElement.Add(functionEl);
        }

        /// <summary>
        /// Returns every plugin under the given item to the pool and detaches the item from its
        /// parent.
        /// </summary>
        private void RemoveMenuItem(IMenuItem menuItem)
        {
            if (menuItem is Plugin p)
            {
                RemovePlugin(p);
            }
            else if (menuItem is StackedPanel stackedPanel)
            {
                // Copied to a list because RemovePlugin takes each plugin out of
                // stackedPanel.Items during the loop.
                var plugins = stackedPanel.Items.OfType<Plugin>().ToList();
                for (int i = plugins.Count - 1; i >= 0; i--)
                {
                    var plugin = plugins[i];
                    RemovePlugin(plugin);
                }

                // The panel is detached only after its plugins have left it.
                stackedPanel.ParentMenuItem.Items.Remove(stackedPanel);
                stackedPanel.ParentMenuItem = null;
            }
            else if (menuItem is MenuGroup menuGroup)
            {
                // Walks the group's items from the end because RemovePlugin removes direct plugins
                // from menuGroup.Items; panels are emptied through a copied list.
                for (var index = menuGroup.Items.Count - 1; index >= 0; index--)
                {
                    var o = menuGroup.Items[index];
                    if (o is StackedPanel sp)
                    {
                        foreach (var plugin in sp.Items.OfType<Plugin>().ToList())
                        {
                            RemovePlugin(plugin);
                        }
                    }
                    else if (o is Plugin plugin)
                    {
                        RemovePlugin(plugin);
                    }
                }

                // Removed from the selected product's top-level menu.
                Product.Menu.Remove(menuGroup);
                menuGroup.ParentMenuItem = null;
            }
        }

        /// <summary>
        /// Moves a placed plugin and its sub-functions back into the pool; the plugin must have a
        /// parent, because its ParentMenuItem is dereferenced.
        /// </summary>
        private void RemovePlugin(Plugin plugin)
        {
            // Inserted through InsertSorted with DisplayName as the key, the same key the pool was
            // first ordered by in LoadMenu.
            Product.NotInMenuPlugins.InsertSorted(plugin, p => p.DisplayName);
            plugin.ParentMenuItem.Items.Remove(plugin);
            plugin.ParentMenuItem = null;
            
            // Sub-functions are copied first because plugin.Items shrinks inside the loop; each
            // one returns to the pool on its own rather than staying nested.
            var subPlugins = plugin.Items.OfType<Plugin>().ToList();
            for (int i = subPlugins.Count - 1; i >= 0; i--)
            {
                var subPlugin = subPlugins[i];
                Product.NotInMenuPlugins.InsertSorted(subPlugin, p => p.DisplayName);
                plugin.Items.Remove(subPlugin);
                subPlugin.ParentMenuItem = null;
            }
        }

        /// <summary>
        /// Passes each product's IsEmptyMenu change on to the two properties that combine it across
        /// Products.
        /// </summary>
        private void ProductOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Product.IsEmptyMenu))
            {
                OnPropertyChanged(nameof(EmptyMenuMessage));
                OnPropertyChanged(nameof(IsVisibleEmptyMenuMessage));
            }
        }
    }
}
