// Stand-in for the outside library ESBasic, written from the project's callers.
// Namespace ESBasic.Emit.DynamicProxy: interface proxies that pass every call through an interceptor.

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using ESBasic.Loggers;

namespace ESBasic.Emit.DynamicProxy
{
    /// <summary>
    /// Wraps the calls of a proxy: an exception thrown by the target is logged and then thrown on
    /// to the caller unchanged.
    /// </summary>
    public class ExceptionInterceptor
    {
        private readonly IAgileLogger logger;

        public ExceptionInterceptor(IAgileLogger logger)
        {
            this.logger = logger;
        }

        internal object Invoke(object target, MethodInfo method, object[] args)
        {
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                if (this.logger != null)
                {
                    this.logger.Log(ex.InnerException, method.DeclaringType.Name + "." + method.Name, ErrorLevel.High);
                }
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }

    /// <summary>
    /// Builds, at run time, a class that implements a public interface by handing each call to an
    /// interceptor, which calls the target. One class is built per interface and reused.
    /// Generic interface methods are not supported.
    /// </summary>
    public static class DynamicProxyFactory
    {
        private static readonly object locker = new object();
        private static readonly Dictionary<Type, KeyValuePair<Type, MethodInfo[]>> proxyTypes = new Dictionary<Type, KeyValuePair<Type, MethodInfo[]>>();
        private static ModuleBuilder module = null;

        public static TInterface CreateEfficientAopProxy<TInterface>(TInterface target, ExceptionInterceptor interceptor) where TInterface : class
        {
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }
            if (interceptor == null)
            {
                throw new ArgumentNullException("interceptor");
            }
            KeyValuePair<Type, MethodInfo[]> proxy = DynamicProxyFactory.GetProxyType(typeof(TInterface));
            MethodInfo[] methods = proxy.Value;
            Func<int, object[], object> handler = (index, args) => interceptor.Invoke(target, methods[index], args);
            return (TInterface)Activator.CreateInstance(proxy.Key, handler);
        }

        private static KeyValuePair<Type, MethodInfo[]> GetProxyType(Type interfaceType)
        {
            if (!interfaceType.IsInterface)
            {
                throw new ArgumentException(interfaceType.FullName + " is not an interface.");
            }
            lock (DynamicProxyFactory.locker)
            {
                KeyValuePair<Type, MethodInfo[]> proxy;
                if (!DynamicProxyFactory.proxyTypes.TryGetValue(interfaceType, out proxy))
                {
                    MethodInfo[] methods = DynamicProxyFactory.GetAllMethods(interfaceType);
                    proxy = new KeyValuePair<Type, MethodInfo[]>(DynamicProxyFactory.BuildProxyType(interfaceType, methods), methods);
                    DynamicProxyFactory.proxyTypes.Add(interfaceType, proxy);
                }
                return proxy;
            }
        }

        private static MethodInfo[] GetAllMethods(Type interfaceType)
        {
            List<MethodInfo> methods = new List<MethodInfo>(interfaceType.GetMethods());
            foreach (Type baseInterface in interfaceType.GetInterfaces())
            {
                methods.AddRange(baseInterface.GetMethods());
            }
            return methods.ToArray();
        }

        private static Type BuildProxyType(Type interfaceType, MethodInfo[] methods)
        {
            if (DynamicProxyFactory.module == null)
            {
                AssemblyBuilder assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("ESBasic.DynamicProxies"), AssemblyBuilderAccess.Run);
                DynamicProxyFactory.module = assembly.DefineDynamicModule("ESBasic.DynamicProxies");
            }

            Type handlerType = typeof(Func<int, object[], object>);
            string typeName = "ESBasic.DynamicProxies.Proxy" + DynamicProxyFactory.proxyTypes.Count + "_" + interfaceType.Name;
            TypeBuilder type = DynamicProxyFactory.module.DefineType(typeName, TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.Class, typeof(object), new Type[] { interfaceType });
            FieldBuilder handlerField = type.DefineField("handler", handlerType, FieldAttributes.Private | FieldAttributes.InitOnly);

            ConstructorBuilder constructor = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new Type[] { handlerType });
            ILGenerator il = constructor.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(object).GetConstructor(Type.EmptyTypes));
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, handlerField);
            il.Emit(OpCodes.Ret);

            MethodInfo invoke = handlerType.GetMethod("Invoke");
            for (int i = 0; i < methods.Length; i++)
            {
                DynamicProxyFactory.BuildMethod(type, handlerField, invoke, methods[i], i);
            }
            return type.CreateTypeInfo().AsType();
        }

        /// <summary>
        /// The method boxes its arguments into an object[], calls handler(index, args), copies ref
        /// and out arguments back from the array and returns the unboxed result.
        /// </summary>
        private static void BuildMethod(TypeBuilder type, FieldBuilder handlerField, MethodInfo invoke, MethodInfo method, int index)
        {
            if (method.IsGenericMethodDefinition)
            {
                throw new NotSupportedException("Generic method " + method.Name + " cannot be proxied.");
            }
            ParameterInfo[] parameters = method.GetParameters();
            Type[] parameterTypes = new Type[parameters.Length];
            for (int k = 0; k < parameters.Length; k++)
            {
                parameterTypes[k] = parameters[k].ParameterType;
            }

            MethodAttributes attributes = MethodAttributes.Private | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.Virtual | MethodAttributes.Final;
            MethodBuilder builder = type.DefineMethod(method.DeclaringType.FullName + "." + method.Name, attributes, method.ReturnType, parameterTypes);
            ILGenerator il = builder.GetILGenerator();
            LocalBuilder args = il.DeclareLocal(typeof(object[]));
            LocalBuilder result = il.DeclareLocal(typeof(object));

            il.Emit(OpCodes.Ldc_I4, parameters.Length);
            il.Emit(OpCodes.Newarr, typeof(object));
            il.Emit(OpCodes.Stloc, args);
            for (int k = 0; k < parameters.Length; k++)
            {
                Type parameterType = parameterTypes[k];
                il.Emit(OpCodes.Ldloc, args);
                il.Emit(OpCodes.Ldc_I4, k);
                il.Emit(OpCodes.Ldarg, k + 1);
                if (parameterType.IsByRef)
                {
                    parameterType = parameterType.GetElementType();
                    il.Emit(OpCodes.Ldobj, parameterType);
                }
                if (parameterType.IsValueType)
                {
                    il.Emit(OpCodes.Box, parameterType);
                }
                il.Emit(OpCodes.Stelem_Ref);
            }

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, handlerField);
            il.Emit(OpCodes.Ldc_I4, index);
            il.Emit(OpCodes.Ldloc, args);
            il.Emit(OpCodes.Callvirt, invoke);
            il.Emit(OpCodes.Stloc, result);

            for (int k = 0; k < parameters.Length; k++)
            {
                if (!parameterTypes[k].IsByRef)
                {
                    continue;
                }
                Type elementType = parameterTypes[k].GetElementType();
                il.Emit(OpCodes.Ldarg, k + 1);
                il.Emit(OpCodes.Ldloc, args);
                il.Emit(OpCodes.Ldc_I4, k);
                il.Emit(OpCodes.Ldelem_Ref);
                il.Emit(OpCodes.Unbox_Any, elementType);
                il.Emit(OpCodes.Stobj, elementType);
            }

            if (method.ReturnType != typeof(void))
            {
                il.Emit(OpCodes.Ldloc, result);
                il.Emit(OpCodes.Unbox_Any, method.ReturnType);
            }
            il.Emit(OpCodes.Ret);
            type.DefineMethodOverride(builder, method);
        }
    }
}
