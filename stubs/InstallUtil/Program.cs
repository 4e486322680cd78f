// Stand-in for Windows' InstallUtil. Mono's installutil does not run an installer's children or
// raise its events (Mono's Installer base does nothing in Install and Commit). Given the path of an
// assembly, this creates each installer class marked [RunInstaller(true)] and runs the install
// phase, then the commit phase, the way the .NET Framework's Installer base does, printing each step.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace InstallUtil
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: InstallUtil <assembly>");
                return 1;
            }
            var phase = "Install";
            try
            {
                var installers = Assembly.LoadFrom(args[0]).GetTypes()
                    .Where(t => typeof(Installer).IsAssignableFrom(t) && t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true)
                    .Select(t => (Installer)Activator.CreateInstance(t)).ToList();
                var state = new Hashtable();
                installers.ForEach(i => Run(i, "BeforeInstall", "AfterInstall", state));
                phase = "Commit";
                installers.ForEach(i => Run(i, "Committing", "Committed", state));
                Console.WriteLine("The install and commit phases completed successfully.");
                return 0;
            }
            catch (Exception e)
            {
                var cause = (e as TargetInvocationException)?.InnerException ?? e;
                Console.WriteLine($"An exception occurred during the {phase} phase.");
                Console.WriteLine($"{cause.GetType().FullName}: {cause.Message}");
                return 1;
            }
        }

        /// <summary>The installer's before step, each child installer in turn, then its after step.</summary>
        private static void Run(Installer installer, string before, string after, IDictionary state)
        {
            Console.WriteLine($"{before}: {Describe(installer)}");
            Raise(installer, before, state);
            foreach (Installer child in installer.Installers)
                Run(child, before, after, state);
            Console.WriteLine($"{after}: {Describe(installer)}");
            Raise(installer, after, state);
        }

        private static void Raise(Installer installer, string step, IDictionary state)
        {
            typeof(Installer).GetMethod("On" + step, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { state });
        }

        private static string Describe(Installer installer)
        {
            switch (installer)
            {
                case ServiceInstaller s:
                    return $"service {s.ServiceName} ({s.StartType}{(s.DelayedAutoStart ? ", delayed" : "")}): {s.Description}";
                case ServiceProcessInstaller p:
                    return $"service account {p.Account}";
                default:
                    return installer.GetType().FullName;
            }
        }
    }
}
