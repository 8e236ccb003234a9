/*
 * Lets code that holds only an object argument call a strongly typed Action. Setup stores the
 * delegate, then Invoke casts the last argument to T with as and calls it. DelegateType reports
 * the exact delegate type that Setup accepts.
 */
using System;

namespace Melvezo
{
	public class ArgCastedAction<T> : IArgCastedAction where T : class
	{
		Action<T> action;

		public Type DelegateType { get { return typeof(Action<T>); } }
		public bool IsSetuped { get { return this.action != null; } }

		public void Setup(object obj)
		{
			// A delegate of any other type throws InvalidCastException, and passing null leaves
			// IsSetuped false.
			this.action = (Action<T>)obj;
		}

		public void Invoke(object argToCast)
		{
			// Setup must have stored a delegate first. An argToCast that is not a T reaches the
			// action as null instead of throwing.
			this.action.Invoke(argToCast as T);
		}
	}

	/// <summary>
	/// The leading arguments pass through uncast, and only the last one is cast to T.
	/// </summary>
	public class ArgCastedAction<TArg1, T> : IArgCastedAction<TArg1> where T : class
	{
		Action<TArg1, T> action;

		public Type DelegateType { get { return typeof(Action<TArg1, T>); } }
		public bool IsSetuped { get { return this.action != null; } }

		public void Setup(object obj)
		{
			this.action = (Action<TArg1, T>)obj;
		}

		public void Invoke(TArg1 arg1, object argToCast)
		{
			this.action.Invoke(arg1, argToCast as T);
		}
	}

	public class ArgCastedAction<TArg1, TArg2, T> : IArgCastedAction<TArg1, TArg2> where T : class
	{
		Action<TArg1, TArg2, T> action;

		public Type DelegateType { get { return typeof(Action<TArg1, TArg2, T>); } }
		public bool IsSetuped { get { return this.action != null; } }

		public void Setup(object obj)
		{
			this.action = (Action<TArg1, TArg2, T>)obj;
		}

		public void Invoke(TArg1 arg1, TArg2 arg2, object argToCast)
		{
			this.action.Invoke(arg1, arg2, argToCast as T);
		}
	}
}
