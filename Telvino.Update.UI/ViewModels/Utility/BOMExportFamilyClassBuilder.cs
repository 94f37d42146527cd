/*
 * Builds a class at run time with one public read/write property per given name and type, and
 * returns a new instance of it. Each builder owns one run-only dynamic assembly and module.
 * CreateObject makes the type only the first time it sees a given list of names and types, and
 * reuses it after that. Each property gets a private backing field and emitted get and set
 * accessors.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Telvino.Update.UI.ViewModels.Utility
{
    /// <summary>
    /// Makes, at run time, a class with one read/write property per column, so the BOM table and
    /// the spreadsheet can list an object's properties as columns. Property names are taken as
    /// given and may hold spaces (e.g. "Channel Length Row 1").
    /// </summary>
    public class BOMExportFamilyClassBuilder
    {
        private readonly string _className;
        private readonly ModuleBuilder _moduleBuilder;
        private readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();

        public BOMExportFamilyClassBuilder(string className)
        {
            _className = className;
            AssemblyBuilder assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(
                new AssemblyName(className + "Assembly"), AssemblyBuilderAccess.Run);
            _moduleBuilder = assemblyBuilder.DefineDynamicModule(className + "Module");
        }

        /// <summary>
        /// The class is made once per set of columns and reused for every further object.
        /// </summary>
        public object CreateObject(string[] propertyNames, Type[] types)
        {
            // For names ["A","B"] and types [string,int], the key is
            // "A\nB\n\nSystem.String\nSystem.Int32". The blank line keeps the names apart from the
            // types.
            string key = string.Join("\n", propertyNames) + "\n\n" + string.Join<Type>("\n", types);
            if (!_types.TryGetValue(key, out Type type))
            {
                // The count is read before the new type is added, so types are named className,
                // className1, className2, and so on. This keeps every type name in the module
                // distinct.
                type = CreateType(propertyNames, types, _types.Count == 0 ? _className : _className + _types.Count);
                _types.Add(key, type);
            }

            // No constructor is defined, so the type gets a default public constructor, which
            // Activator.CreateInstance calls.
            return Activator.CreateInstance(type);
        }

        private Type CreateType(string[] propertyNames, Type[] types, string typeName)
        {
            TypeBuilder typeBuilder = _moduleBuilder.DefineType(typeName, TypeAttributes.Public | TypeAttributes.Class);

            // The loop runs over propertyNames, so types must have at least as many entries; any
            // extra types are ignored.
            for (int i = 0; i < propertyNames.Length; i++)
                AddProperty(typeBuilder, propertyNames[i], types[i]);

            return typeBuilder.CreateType();
        }

        private static void AddProperty(TypeBuilder typeBuilder, string name, Type type)
        {
            // The "_" prefix keeps the field's name apart from the property's.
            FieldBuilder field = typeBuilder.DefineField("_" + name, type, FieldAttributes.Private);
            PropertyBuilder property = typeBuilder.DefineProperty(name, PropertyAttributes.None, type, null);
            // The get_/set_ names and SpecialName are how properties name and mark their
            // accessors.
            MethodAttributes accessorAttributes = MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig;

            MethodBuilder getter = typeBuilder.DefineMethod("get_" + name, accessorAttributes, type, Type.EmptyTypes);
            ILGenerator getterIL = getter.GetILGenerator();
            getterIL.Emit(OpCodes.Ldarg_0);
            getterIL.Emit(OpCodes.Ldfld, field);
            getterIL.Emit(OpCodes.Ret);

            MethodBuilder setter = typeBuilder.DefineMethod("set_" + name, accessorAttributes, null, new[] { type });
            ILGenerator setterIL = setter.GetILGenerator();
            setterIL.Emit(OpCodes.Ldarg_0);
            setterIL.Emit(OpCodes.Ldarg_1);
            setterIL.Emit(OpCodes.Stfld, field);
            setterIL.Emit(OpCodes.Ret);

            // Linking the accessors makes the property readable and writable through reflection.
            property.SetGetMethod(getter);
            property.SetSetMethod(setter);
        }
    }
}
