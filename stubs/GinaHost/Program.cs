// Stand-in for the Windows logon component (GINA) and the display driver of the console session, host
// parts that PicaSvc (033) talks to through named pipes and named events. Mono's named events are
// local to a process, so this host runs PicaSvc's service (PorticaService's OnStart and OnStop) in its
// own process and plays the other ends there: Gina answers the session's GINA messages (state query:
// logged out; an auto logon is carried out and reported) and Display the display driver's commands;
// both print what arrives.
namespace GinaHost
{
    using System;
    using System.IO;
    using System.Reflection;

    public static class Program
    {
        public static int Main(string[] args)
        {
            uint session = uint.Parse(Environment.GetEnvironmentVariable("WTS_CONSOLE_SESSION") ?? "0");
            string directory = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            Type service = Assembly.LoadFrom(Path.Combine(directory, "PicaSvc.exe")).GetType("Obrotro.Portica.PorticaService");
            object instance = Activator.CreateInstance(service);
            using (Gina gina = new Gina(session) { Output = Console.Out, LogsOn = true })
            using (Display display = new Display(session) { Output = Console.Out })
            {
                service.GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(instance, new object[] { args });
                Console.WriteLine("PicaSvc started with the GINA and display of session {0}; type quit to stop", session);
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                }
                service.GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(instance, null);
            }
            return 0;
        }
    }
}
