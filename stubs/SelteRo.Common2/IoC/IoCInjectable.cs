// Stand-in for the shared services library's IoC helpers (SelteRo.Common2): members marked
// [IoCService] are filled from the container when the object is created.
using System;
using System.Reflection;
using PlantAnApp.Ioc;

namespace SelteRo.Common2.IoC
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class IoCServiceAttribute : Attribute
    {
    }

    public abstract class IoCInjectable
    {
        protected IoCInjectable()
        {
            Inject(this);
        }

        public static void Inject(object target)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var resolver = RootContainer.ServiceResolver();
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (var property in type.GetProperties(flags | BindingFlags.DeclaredOnly))
                {
                    if (property.GetCustomAttribute<IoCServiceAttribute>() != null && property.SetMethod != null)
                    {
                        property.SetValue(target, resolver.Resolve(property.PropertyType));
                    }
                }

                foreach (var field in type.GetFields(flags | BindingFlags.DeclaredOnly))
                {
                    if (field.GetCustomAttribute<IoCServiceAttribute>() != null)
                    {
                        field.SetValue(target, resolver.Resolve(field.FieldType));
                    }
                }
            }
        }
    }
}
