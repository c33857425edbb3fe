/*
 * Adds or removes a toolbox item named "SkinEngine", pointing at IrisSkin.dll, in Visual Studio
 * through the EnvDTE automation object. Main runs removal only when the first argument is exactly
 * "/u" and registration otherwise, and it swallows any exception that escapes either routine. Each
 * routine tries three DTE ProgIDs in turn and skips any that are not registered. For each one
 * found, it starts an instance, finds the "Sunisoft" tab, edits it and quits that instance. Each
 * version is handled on its own, so an error in one is printed and the loop goes on to the next.
 */
using System;
using System.IO;
using EnvDTE;

namespace Sunisoft.IrisSkin
{
    class SkinVSRegister
    {
        [STAThread]
        static void Main(string[] args)
        {
            // No arguments, or any first argument other than the exact string "/u", means
            // register; for example "/U" registers.
            if (args == null || args.Length < 1 || args[0] != "/u")
            {
                try
                {
                    RegistComponent();
                }
                catch { }
            }
            else
            {
                try
                {
                    UnRegistComponent();
                }
                catch { }
            }
        }

        /// <summary>
        /// 将控件添加到环境的工具箱中
        /// </summary>
        private static void RegistComponent()
        {
            string sPath;

            // Every ProgID that resolves gets its own instance, so several installed versions can
            // each receive the item in one run.
            string[] progids = new string[]{
                "VisualStudio.DTE.8.0",
                "VisualStudio.DTE.7.1",
                "VisualStudio.DTE.7"
            };

            foreach (string progid in progids)
            {
                DTE dte = null;
                try
                {
                    // The DLL must sit in the executable's folder. If it is missing, the return
                    // leaves the whole method on the first pass, so no version is tried and the
                    // final message is not printed.
                    sPath = System.Windows.Forms.Application.StartupPath + @"\IrisSkin.dll";
                    if (!File.Exists(sPath))
                    {
                        Console.WriteLine("File not found: {0}", sPath);
                        return;
                    }

                    Type type = Type.GetTypeFromProgID(progid);

                    // A null type means this ProgID is not registered on the machine, so the loop
                    // moves to the next one.
                    if (type == null) continue;

                    // The cast with as leaves dte null if the created object is not a DTE, and
                    // then this version is silently skipped.
                    dte = Activator.CreateInstance(type) as DTE;

                    if (dte != null)
                    {
                        Console.WriteLine("Registering file {0}", sPath);
                        Console.WriteLine("Visual Studio Version: {0}", dte.Version);

                        EnvDTE.Window window = dte.Windows.Item(EnvDTE.Constants.vsWindowKindToolbox);
                        EnvDTE.ToolBox tb = (EnvDTE.ToolBox)window.Object;

                        EnvDTE.ToolBoxTabs tabs = tb.ToolBoxTabs;
                        EnvDTE.ToolBoxTab suiTab = null;

                        // The loop does not break, so if several tabs share the name, the last one
                        // is used.
                        foreach (EnvDTE.ToolBoxTab tab in tabs)
                        {
                            if (tab.Name == "Sunisoft")
                            {
                                suiTab = tab;
                            }
                        }

                        if (suiTab == null)
                        {
                            // The tab is created only when none was found, so repeated runs reuse
                            // one tab.
                            suiTab = tabs.Add("Sunisoft");
                        }
                        else
                        {
                            // 已经存在的话，先删掉
                            foreach (EnvDTE.ToolBoxItem item in suiTab.ToolBoxItems)
                            {
                                if (item.Name == "SkinEngine")
                                {
                                    item.Delete();
                                }
                            }
                        }

                        suiTab.Activate();
                        dte.ExecuteCommand("View.PropertiesWindow", string.Empty);

                        // Only an instance reporting version "8.0" runs this command before the
                        // add. The 7.x instances go straight to adding the item.
                        if (dte.Version == "8.0")
                        {
                            dte.ExecuteCommand("Tools.AddRemoveToolboxItems", string.Empty);
                        }

                        // The item is added as a .NET component from the full DLL path built
                        // above.
                        suiTab.ToolBoxItems.Add("SkinEngine", sPath, vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent);
                        // Quit is also called in the catch, so the started instance is closed on
                        // success and on error.
                        dte.Application.Quit();
                    }
                }
                catch (Exception e)
                {
                    // Only the message is printed; the loop then tries the next ProgID.
                    Console.WriteLine("Error when add component to toolbox window\r\nError message: {0}", e.Message);
                    if (dte != null)
                    {
                        dte.Application.Quit();
                    }
                }
            }

            // This is printed after the loop even when no Visual Studio version was found.
            Console.WriteLine("Register finished. using /u parameter to unregister it. ");
        }

        /// <summary>
        /// 将控件从环境的工具箱中移除
        /// </summary>
        private static void UnRegistComponent()
        {
            // Same ProgIDs in the same order as registration, so removal reaches the same
            // versions.
            string[] progids = new string[]{
				"VisualStudio.DTE.8.0",
				"VisualStudio.DTE.7.1",
				"VisualStudio.DTE.7"
			};

            Console.WriteLine("Unregistering SUISkin for .NET component...");

            foreach (string progid in progids)
            {
                DTE dte = null;
                try
                {
                    Type type = Type.GetTypeFromProgID(progid);

                    if (type == null) continue;

                    dte = Activator.CreateInstance(type) as DTE;

                    if (dte != null)
                    {
                        Console.WriteLine("Visual Studio Version: {0}", dte.Version);
                        EnvDTE.Window window = dte.Windows.Item(EnvDTE.Constants.vsWindowKindToolbox);
                        EnvDTE.ToolBox tb = (EnvDTE.ToolBox)window.Object;

                        EnvDTE.ToolBoxTabs tabs = tb.ToolBoxTabs;
                        EnvDTE.ToolBoxTab suiTab = null;

                        foreach (EnvDTE.ToolBoxTab tab in tabs)
                        {
                            if (tab.Name == "Sunisoft")
                            {
                                suiTab = tab;
                            }
                        }

                        // When no tab named "Sunisoft" exists, nothing is changed, but the
                        // instance is still quit below.
                        if (suiTab != null)
                        {
                            suiTab.Activate();
                            dte.ExecuteCommand("View.PropertiesWindow", string.Empty);

                            foreach (EnvDTE.ToolBoxItem item in suiTab.ToolBoxItems)
                            {
                                if (item.Name == "SkinEngine")
                                {
                                    item.Delete();
                                }
                            }

                            // The count is read after the deletions. The tab is removed when at
                            // most one item remains and kept when two or more are left.
                            if (suiTab.ToolBoxItems.Count <= 1)
                            {
                                suiTab.Delete();
                            }
                        }

                        dte.Application.Quit();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error when remove component from toolbox window\r\nError message: {0}", e.Message);
                    if (dte != null)
                    {
                        dte.Application.Quit();
                    }
                }
            }
            // Printed even when every version failed; each failure is reported above.
            Console.WriteLine("Unregistering finished");
        }

    }
}
