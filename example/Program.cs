using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rendario.DeployTools.DeployMaps.Helpers;
using Rendario.DeployTools.DeployMaps.InstallScripts;
using Rendario.DeployTools.DeployMaps.Services;

namespace Rendario.DeployTools.DeployMaps.Example
{
    /// <summary>
    /// Does the installer's part: DeployMapsExample.exe Method [arguments...] calls the public
    /// static entry point of that name, or else that member of an initialised DeployService.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // args[0] names the method and the rest are its arguments; with no arguments at all,
            // args[0] throws.
            var arguments = args.Skip(1).ToArray();
            var entryPointClasses = new[] { typeof(MapsInstall_Prerequisites), typeof(MapsInstall_Configure), typeof(MapsUninstall), typeof(ProgramHelper) };
            object target = null;
            // The first public static method across these classes, in this order, whose name and
            // count of non-out parameters fit wins. DeployService is only created when none fits.
            var method = entryPointClasses.SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(candidate => Fits(candidate, args[0], arguments.Length));
            if (method == null)
            {
                var deployService = new DeployService();
                deployService.Init(Console.WriteLine);
                target = deployService;
                // First throws InvalidOperationException when no DeployService member fits either.
                method = typeof(DeployService).GetMethods().First(candidate => Fits(candidate, args[0], arguments.Length));
            }

            var parameters = method.GetParameters();
            var values = new object[parameters.Length];
            var next = 0;
            for (var i = 0; i < parameters.Length; i++)
            {
                if (!parameters[i].IsOut)
                {
                    // Out parameters take no argument and stay null until Invoke writes their
                    // values back into values. Text such as "true" or "3" converts to bool or int
                    // here.
                    values[i] = Convert.ChangeType(arguments[next++], parameters[i].ParameterType);
                }
            }

            var result = method.Invoke(target, values);
            if (method.ReturnType != typeof(void))
            {
                // A list of strings prints one name per line.
                Console.WriteLine(result is IEnumerable<string> names ? string.Join(Environment.NewLine, names) : result);
            }

            foreach (var parameter in parameters.Where(parameter => parameter.IsOut))
            {
                Console.WriteLine($"{parameter.Name}: {values[parameter.Position]}");
            }
        }

        private static bool Fits(MethodInfo method, string name, int argumentCount)
        {
            return method.Name == name && method.GetParameters().Count(parameter => !parameter.IsOut) == argumentCount;
        }
    }
}
