// Stand-in for the host serializer's handling of [SerializedClass] types: their [Serialized] fields round-trip, with the ICustomSerializable hooks.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using QUADATO.Harness.Common.Persistence;

namespace QUADATO.Harness.Core.Serialization.Managers
{
    public static partial class FileManager
    {
        /// <summary>A binary formatter that also writes classes marked [SerializedClass] but not [Serializable].</summary>
        internal static BinaryFormatter Formatter() { return new BinaryFormatter { SurrogateSelector = new SerializedClassSelector() }; }

        private sealed class SerializedClassSelector : SurrogateSelector, ISerializationSurrogate
        {
            public override ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
            {
                selector = this;
                return !type.IsSerializable && type.IsDefined(typeof(SerializedClassAttribute), false) ? this : base.GetSurrogate(type, context, out selector);
            }

            private static FieldInfo[] Fields(Type t) => t == null ? new FieldInfo[0]
                : t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => f.IsDefined(typeof(SerializedAttribute), false)).Concat(Fields(t.BaseType)).ToArray();

            private static void Hook(object o, string name) { o.GetType().GetMethod(name, Type.EmptyTypes)?.Invoke(o, null); }

            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
                if (obj is ICustomSerializable) Hook(obj, "BeforeSerialize");
                foreach (var f in Fields(obj.GetType())) info.AddValue(f.DeclaringType.Name + "." + f.Name, f.GetValue(obj), f.FieldType);
                if (obj is ICustomSerializable) Hook(obj, "AfterSerialize");
            }

            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                if (obj is ICustomSerializable) Hook(obj, "BeforeDeserialize");
                foreach (var f in Fields(obj.GetType())) f.SetValue(obj, info.GetValue(f.DeclaringType.Name + "." + f.Name, f.FieldType));
                if (obj is ICustomSerializable) Hook(obj, "AfterDeserialize");
                return obj;
            }
        }
    }
}
