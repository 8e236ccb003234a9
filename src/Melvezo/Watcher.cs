/*
 * Builds a name-to-variable table by reflection. RegisterDevVariableGroups scans the script
 * assembly's types for static fields whose type implements IDevVariable. Each non-null value is
 * stored under "TypeName.FieldName", and Find looks a name up in that table.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Melvezo
{
    /// <summary>
    /// Knows the dev variables: the static IntVariable/FloatVariable/BoolVariable fields of the
    /// script classes (FluidOption, GraphicOption...), each named "Class.Field".
    /// </summary>
    public class Watcher
    {
        private readonly Dictionary<string, IDevVariable> variables = new Dictionary<string, IDevVariable>(StringComparer.Ordinal);

        public void RegisterDevVariableGroups()
        {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var type in AssemblyCatalog.FindScriptAssembly().GetTypes())
            {
                // Open generic types are skipped, since a static field of one cannot be read
                // without concrete type arguments.
                if (type.ContainsGenericParameters)
                {
                    continue;
                }

                foreach (var field in type.GetFields(flags))
                {
                    if (typeof(IDevVariable).IsAssignableFrom(field.FieldType) == false)
                    {
                        continue;
                    }

                    var variable = field.GetValue(null) as IDevVariable;
                    if (variable != null)
                    {
                        // The key uses the type name without its namespace. If two types share a
                        // name and a field name, the later one overwrites the earlier entry, and a
                        // repeated scan overwrites entries too.
                        variables[type.Name + "." + field.Name] = variable;
                    }
                }
            }
        }

        public IDevVariable Find(string name)
        {
            IDevVariable variable;
            // A null name returns null before it can reach TryGetValue, which would throw on a
            // null key. Matching is ordinal, so case counts.
            return name != null && variables.TryGetValue(name, out variable) ? variable : null;
        }
    }
}
