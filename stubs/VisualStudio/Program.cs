// Stand-in for Visual Studio, a host program that is not rebuilt. Mono has no COM, so this exe answers
// the COM activation of VisualStudio.DTE.<version> with a plain IDE whose toolbox lives in toolbox.txt
// in the working folder, then runs SkinVSRegister.exe's own entry point in this process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Castle.DynamicProxy;
using EnvDTE;
using HarmonyLib;

namespace VisualStudio
{
    static class Program
    {
        public const string ToolboxFile = "toolbox.txt";
        static readonly ProxyGenerator Generator = new ProxyGenerator();

        static void Main(string[] args)
        {
            Harmony harmony = new Harmony("VisualStudio");
            harmony.Patch(typeof(Type).GetMethod("GetTypeFromProgID", new[] { typeof(string) }), new HarmonyMethod(typeof(Program), "GetTypeFromProgID"));
            harmony.Patch(typeof(Activator).GetMethod("CreateInstance", new[] { typeof(Type) }), postfix: new HarmonyMethod(typeof(Program), "CreateInstance"));
            Assembly.Load("SkinVSRegister").EntryPoint.Invoke(null, new object[] { args });
        }

        // The IDE class of an installed version, else null, as for a ProgID that is not registered.
        static bool GetTypeFromProgID(string __0, ref Type __result)
        {
            Type type = typeof(Ide).Assembly.GetTypes().FirstOrDefault(t => Marshal.GenerateProgIdForType(t) == __0);
            __result = type != null && Lines().Any(fields => "VisualStudio.DTE." + fields[0] == __0) ? type : null;
            return false;
        }

        static void CreateInstance(ref object __result)
        {
            if (__result is Ide)
            {
                __result = Wrap<DTE>(__result);
            }
        }

        public static IEnumerable<string[]> Lines()
        {
            return File.ReadAllLines(ToolboxFile).Select(line => line.Split('\t'));
        }

        // Gives the object the interface T: each call goes to the object's public member of the same name.
        public static T Wrap<T>(object target)
        {
            return (T)Generator.CreateInterfaceProxyWithoutTarget(typeof(T), new Forward(target));
        }

        class Forward : IInterceptor
        {
            readonly object target;

            public Forward(object target)
            {
                this.target = target;
            }

            public void Intercept(IInvocation invocation)
            {
                MethodInfo method = target.GetType().GetMethod(invocation.Method.Name);
                if (method == null)
                {
                    throw new NotImplementedException(invocation.Method.Name);
                }
                try
                {
                    invocation.ReturnValue = method.Invoke(target, invocation.Arguments);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
            }
        }
    }

    [ProgId("VisualStudio.DTE.8.0")]
    class Ide80 : Ide { }

    [ProgId("VisualStudio.DTE.7.1")]
    class Ide71 : Ide { }

    [ProgId("VisualStudio.DTE.7")]
    class Ide7 : Ide { }

    // One version's IDE: its DTE, its windows, the toolbox window, the toolbox and the toolbox's tabs.
    class Ide
    {
        readonly List<Entry> tabs = new List<Entry>();

        public Ide()
        {
            Version = Marshal.GenerateProgIdForType(GetType()).Substring("VisualStudio.DTE.".Length);
            foreach (string[] fields in Program.Lines().Where(fields => fields[0] == Version && fields.Length > 1))
            {
                Entry tab = tabs.FirstOrDefault(t => t.Name == fields[1]) ?? new Entry(fields[1], null, tabs);
                if (fields.Length > 3)
                {
                    new Entry(fields[2], fields[3], tab.Items);
                }
            }
        }

        public string Version { get; }
        public Windows Windows => Program.Wrap<Windows>(this);
        public Window Item(object kind) => Program.Wrap<Window>(this);
        public object Object => Program.Wrap<ToolBox>(this);
        public ToolBoxTabs ToolBoxTabs => Program.Wrap<ToolBoxTabs>(this);
        public IEnumerator GetEnumerator() => tabs.Select(Program.Wrap<ToolBoxTab>).ToList().GetEnumerator();
        public ToolBoxTab Add(string name) => Program.Wrap<ToolBoxTab>(new Entry(name, null, tabs));
        public DTE Application => Program.Wrap<DTE>(this);

        public void ExecuteCommand(string command, string arguments)
        {
            Console.WriteLine("{0}: {1}", Version, command);
        }

        // Writes this version's toolbox back; the other versions' lines stay as they were.
        public void Quit()
        {
            List<string> lines = File.ReadAllLines(Program.ToolboxFile).Where(line => line.Split('\t')[0] != Version).ToList();
            lines.Add(Version);
            foreach (Entry tab in tabs)
            {
                lines.Add(Version + "\t" + tab.Name);
                lines.AddRange(tab.Items.Select(item => Version + "\t" + tab.Name + "\t" + item.Name + "\t" + item.File));
            }
            File.WriteAllLines(Program.ToolboxFile, lines);
        }
    }

    // A toolbox tab, serving also as its items, or an item of a tab.
    class Entry
    {
        readonly List<Entry> owner;
        public readonly List<Entry> Items = new List<Entry>();

        public Entry(string name, string file, List<Entry> owner)
        {
            Name = name;
            File = file;
            this.owner = owner;
            owner.Add(this);
        }

        public string Name { get; }
        public string File { get; }
        public int Count => Items.Count;
        public ToolBoxItems ToolBoxItems => Program.Wrap<ToolBoxItems>(this);
        public IEnumerator GetEnumerator() => Items.Select(Program.Wrap<ToolBoxItem>).ToList().GetEnumerator();
        public ToolBoxItem Add(string name, string file, vsToolBoxItemFormat format) => Program.Wrap<ToolBoxItem>(new Entry(name, file, Items));

        public void Activate()
        {
        }

        public void Delete()
        {
            owner.Remove(this);
        }
    }
}
