using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;

namespace Theatre.Tests
{
    /// <summary>
    /// Runs a test's body in a new load context: the app and Forms start with fresh static state, as
    /// in a new process. The body is a lambda that captures nothing. It runs in a fresh HOME, or in
    /// the one before when it is a later start on the same device.
    /// </summary>
    public static class Fresh
    {
        class Context : AssemblyLoadContext
        {
            public Context() : base("fresh", true)
            {
            }

            protected override Assembly Load(AssemblyName name)
            {
                string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }

        public static void Run(Action body, bool sameHome = false)
        {
            if (!sameHome)
            {
                string home = Path.Combine(Path.GetTempPath(), "theatre-tests", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(home);
                Environment.SetEnvironmentVariable("HOME", home);
            }
            Context context = new Context();
            try
            {
                Assembly tests = context.LoadFromAssemblyPath(typeof(Fresh).Assembly.Location);
                MethodBase method = tests.ManifestModule.ResolveMethod(body.Method.MetadataToken);
                object target = null;
                if (!method.IsStatic)
                {
                    FieldInfo single = method.DeclaringType.GetField("<>9", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    target = single != null ? single.GetValue(null) : Activator.CreateInstance(method.DeclaringType);
                }
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            finally
            {
                context.Unload();
            }
        }
    }
}
