using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Docker.Core.Di
{
    /// <summary>
    /// A set of bindings; Configure binds the instances that the injector hands out first.
    /// </summary>
    public abstract class Module
    {
        private readonly Dictionary<Type, object> _bindings = new Dictionary<Type, object>();

        protected abstract void Configure();

        protected void Bind<T>(T instance)
        {
            _bindings[typeof(T)] = instance;
        }

        internal IDictionary<Type, object> GetBindings()
        {
            Configure();
            return _bindings;
        }
    }

    /// <summary>
    /// Names the class that the injector builds for an interface.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public class ImplementedByAttribute : Attribute
    {
        public ImplementedByAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }

    /// <summary>
    /// Resolves a type to one shared instance: a bound instance, else the class an interface's
    /// ImplementedBy names, else the class built with its public constructor.
    /// </summary>
    public class Injector
    {
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public Injector(params Module[] modules)
        {
            foreach (var binding in modules.SelectMany(module => module.GetBindings()))
            {
                _instances[binding.Key] = binding.Value;
            }
        }

        public T Get<T>()
        {
            return (T)Get(typeof(T));
        }

        public object Get(Type type)
        {
            lock (_instances)
            {
                if (!_instances.TryGetValue(type, out var instance))
                {
                    var implementedBy = type.GetCustomAttribute<ImplementedByAttribute>();
                    instance = implementedBy != null ? Get(implementedBy.Type) : Create(type);
                    _instances[type] = instance;
                }
                return instance;
            }
        }

        /// <summary>
        /// Builds a new instance of the class, its constructor's parameters resolved by Get.
        /// </summary>
        public object Create(Type type)
        {
            var constructor = type.GetConstructors().Single();
            return constructor.Invoke(constructor.GetParameters().Select(parameter => Get(parameter.ParameterType)).ToArray());
        }
    }
}
