/*
 * Marks a method as an FSM handler, possibly several times; State names a state and stays null in
 * the parameterless form, and ForAllState is a flag.
 */
using System;
using JetBrains.Annotations;


namespace Melvezo
{    
    //------------------------------------------------------------

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true), MeansImplicitUse(ImplicitUseKindFlags.Access)]
    public class FSMAttribute : Attribute
    {
        public object State;
        public bool ForAllState;

        public FSMAttribute() 
        {
        }

        public FSMAttribute(object state)              
        {
            this.State = state;
        }
    }
}
