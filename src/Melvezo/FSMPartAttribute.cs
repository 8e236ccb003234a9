/*
 * Marks a field as an FSM part and passes an optional filter, null by default, to PartAttribute.
 */
using System;
using JetBrains.Annotations;


namespace Melvezo
{    
    //------------------------------------------------------------

    [AttributeUsage(AttributeTargets.Field), MeansImplicitUse(ImplicitUseKindFlags.Assign | ImplicitUseKindFlags.Access)]
    public class FSMPartAttribute : PartAttribute
    {
        public FSMPartAttribute() 
            : this(null)
        {
        }

        public FSMPartAttribute(object filter) 
            : base(filter)
        {
        }
    }
}
