/*
 * Lets code that holds only an object argument call a strongly typed Func and get its TRet result.
 * Setup stores the delegate, then Invoke casts the last argument to T with as, calls the delegate
 * and returns what it returns.
 */
using System;

namespace Melvezo
{
	public class ArgCastedFunc<T, TRet> : IArgCastedFunc<TRet> where T : class
	{
		Func<T, TRet> func;

		public Type DelegateType { get { return typeof(Func<T, TRet>); } }
		public bool IsSetuped { get { return this.func != null; } }

		public void Setup(object obj)
		{
			// A delegate whose type differs from DelegateType throws InvalidCastException, and
			// null leaves IsSetuped false.
			this.func = (Func<T, TRet>)obj;
		}

		public TRet Invoke(object argToCast)
		{
			// Requires a prior Setup with a non-null delegate. A non-T argument becomes null, so
			// func must handle null input.
			return this.func.Invoke(argToCast as T);
		}
	}

	public class ArgCastedFunc<TArg1, T, TRet> : IArgCastedFunc<TArg1, TRet> where T : class
	{
		Func<TArg1, T, TRet> func;

		public Type DelegateType { get { return typeof(Func<TArg1, T, TRet>); } }
		public bool IsSetuped { get { return this.func != null; } }

		public void Setup(object obj)
		{
			this.func = (Func<TArg1, T, TRet>)obj;
		}

		public TRet Invoke(TArg1 arg1, object argToCast)
		{
			return this.func.Invoke(arg1, argToCast as T);
		}
	}

	public class ArgCastedFunc<TArg1, TArg2, T, TRet> : IArgCastedFunc<TArg1, TArg2, TRet> where T : class
	{
		Func<TArg1, TArg2, T, TRet> func;

		public Type DelegateType { get { return typeof(Func<TArg1, TArg2, T, TRet>); } }
		public bool IsSetuped { get { return this.func != null; } }

		public void Setup(object obj)
		{
			this.func = (Func<TArg1, TArg2, T, TRet>)obj;
		}

		/// <summary>
		/// The first two arguments are forwarded unchanged, and only argToCast goes through the as
		/// cast.
		/// </summary>
		public TRet Invoke(TArg1 arg1, TArg2 arg2, object argToCast)
		{
			return this.func.Invoke(arg1, arg2, argToCast as T);
		}
	}
}
