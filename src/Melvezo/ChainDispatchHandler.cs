/*
 * Wraps a Func<T, bool> as a dispatch handler: SetHandler keeps it only when the object is exactly
 * that delegate type, and Handle passes each message to it and returns its result.
 */
using UnityEngine;

//  ChainDispatchHandler
//
namespace Melvezo
{
	public class ChainDispatchHandler<T> : DispatchHandlerBase where T : MessageCore
	{
		System.Func<T, bool> handler;

		public ChainDispatchHandler()
		{
		}

		public override bool Handle(object msg)
		{
			// If msg is not a T, `as` yields null, and the delegate gets null instead of an
			// exception being thrown.
			return handler(msg as T);
		}

		public override string Dump()
		{
			return handler.Method.DumpString() + " / " + Desc.Priority;
		}

		protected override bool SetHandler(object handler_)
		{
			handler = handler_ as System.Func<T, bool>;
			return (handler != null);
		}

		protected override bool CompareHandler(object handler_)
		{
			return handler.Equals(handler_);
		}
	}
}
