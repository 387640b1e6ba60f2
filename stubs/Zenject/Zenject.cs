// Stand-in for Zenject, the dependency injection container: [Inject]/[InjectOptional] fields, properties,
// methods and parameters, through base classes. An unbound [Inject] throws; an unbound [InjectOptional] stays null.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Zenject
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Parameter)]
    public class InjectAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter)]
    public class InjectOptionalAttribute : Attribute
    {
    }

    public class DiContainer
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private readonly Dictionary<Type, object> bindings = new Dictionary<Type, object>();

        public DiContainer()
        {
            BindInstance(this);
        }

        public void BindInstance<T>(T instance)
        {
            bindings[typeof(T)] = instance;
        }

        public T Resolve<T>()
        {
            return (T)Resolve(typeof(T), false, typeof(T).Name);
        }

        public T Instantiate<T>()
        {
            // Constructor parameters are never injected here, as only a parameterless constructor
            // is used; Zenject resolves them.
            T instance = Activator.CreateInstance<T>();
            Inject(instance);
            return instance;
        }

        public T InstantiateComponent<T>(GameObject gameObject) where T : Component, new()
        {
            T component = gameObject.AddComponent<T>();
            Inject(component);
            return component;
        }

        public void InjectGameObject(GameObject gameObject)
        {
            foreach (MonoBehaviour behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(true))
            {
                Inject(behaviour);
            }
        }

        public void Inject(object injectable)
        {
            Stack<Type> types = new Stack<Type>();
            for (Type type = injectable.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                types.Push(type);
            }
            // Each class's [Inject] methods run before a derived class's fields are filled, while
            // Zenject fills all fields and properties before calling any inject method.
            foreach (Type type in types)
            {
                foreach (FieldInfo field in type.GetFields(Members))
                {
                    if (IsInjected(field, out bool optional))
                    {
                        field.SetValue(injectable, Resolve(field.FieldType, optional, field.Name));
                    }
                }
                foreach (PropertyInfo property in type.GetProperties(Members))
                {
                    if (IsInjected(property, out bool optional))
                    {
                        property.SetValue(injectable, Resolve(property.PropertyType, optional, property.Name));
                    }
                }
                foreach (MethodInfo method in type.GetMethods(Members).Where(m => m.IsDefined(typeof(InjectAttribute))))
                {
                    object[] arguments = method.GetParameters()
                        .Select(p => Resolve(p.ParameterType, p.IsDefined(typeof(InjectOptionalAttribute)), p.Name)).ToArray();
                    method.Invoke(injectable, arguments);
                }
            }
        }

        private static bool IsInjected(MemberInfo member, out bool optional)
        {
            optional = member.IsDefined(typeof(InjectOptionalAttribute));
            return optional || member.IsDefined(typeof(InjectAttribute));
        }

        private object Resolve(Type type, bool optional, string member)
        {
            if (bindings.TryGetValue(type, out object instance) || optional)
            {
                return instance;
            }
            // Zenject throws its own ZenjectException here.
            throw new InvalidOperationException($"Zenject: unable to resolve {type.Name} for {member}");
        }
    }
}
