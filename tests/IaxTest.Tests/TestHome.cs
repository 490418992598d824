/*
 * Every test runs with its per-user folders (XDG_CONFIG_HOME, so AppSettings.Dir and the
 * protected-data key) under one fresh temporary folder, one test at a time: the tests share
 * process-wide state (the environment, Session's static hooks).
 */
using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IaxTest.Tests;

public static class TestHome
{
    public static string Root { get; private set; } = "";

    [ModuleInitializer]
    public static void Init()
    {
        Root = Directory.CreateTempSubdirectory("iaxtest-home-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }
}
