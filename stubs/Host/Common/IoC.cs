// Stand-in for the host's IoC container (QUADATO.Harness.Common.IoC).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace QUADATO.Harness.Common.IoC
{
    public enum LifeDefinition { ByCall, SINGLETON }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class IoCRegisterAttribute : Attribute
    {
        public IoCRegisterAttribute(LifeDefinition life, Type contract) { Life = life; Contract = contract; }
        public LifeDefinition Life { get; }
        public Type Contract { get; }
    }

    /// <summary>
    /// Hands out the types registered for a contract: by Register, or by an [IoCRegister] on a class
    /// in the host's folder (the assemblies there are loaded once, as the host loads its plug-ins).
    /// </summary>
    public static partial class SimpleIoCContainer
    {
        private class Registration { public LifeDefinition Life; public Func<object> Create; public object Single; }
        private static readonly Dictionary<string, Registration> Registrations = new Dictionary<string, Registration>();
        private static bool _scanned;

        public static void Register(Type contract, LifeDefinition life, Func<object> create, string name = null)
        {
            lock (Registrations)
                Registrations[Key(contract, name)] = new Registration { Life = life, Create = create };
        }

        public static bool HasInstance(Type contract)
        {
            return Find(contract, null) != null;
        }

        public static T GetInstance<T>() { return (T)GetInstance(typeof(T), null); }

        public static object GetInstance(Type contract, string name = null)
        {
            var reg = Find(contract, name);
            if (reg == null)
                return null;
            if (reg.Life == LifeDefinition.ByCall)
                return reg.Create();
            return reg.Single ?? (reg.Single = reg.Create());
        }

        private static string Key(Type contract, string name) { return contract.FullName + "|" + name; }

        private static Registration Find(Type contract, string name)
        {
            lock (Registrations)
            {
                if (!_scanned)
                    Scan();
                Registration reg;
                Registrations.TryGetValue(Key(contract, name), out reg);
                return reg;
            }
        }

        private static void Scan()
        {
            _scanned = true;
            foreach (var dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                try { Assembly.LoadFrom(dll); } catch (Exception) { }
            }
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                {
                    foreach (IoCRegisterAttribute attr in type.GetCustomAttributes(typeof(IoCRegisterAttribute), false))
                    {
                        var t = type;
                        Registrations[Key(attr.Contract, null)] = new Registration { Life = attr.Life, Create = () => Activator.CreateInstance(t) };
                    }
                }
            }
        }
    }
}
