/*
 * Runs a Func<T, IEnumerator> handler as a Chore for each message, and the ChoreScheme in Desc
 * decides how a new run relates to earlier ones. The reboot schemes cancel and replace a running
 * chore, the single schemes skip the message while one runs, and the multiple schemes start
 * another each time. The chores list holds the tracked runs. Destroy cancels them only for the
 * managed schemes, then clears the list.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

//  ChoreDispatchHandler
//
namespace Melvezo
{
	public class ChoreDispatchHandler<T> : DispatchHandlerBase where T : MessageCore
	{
		System.Func<T, IEnumerator> handler;
		List<Chore> chores = new List<Chore>();

		public ChoreDispatchHandler()
		{
			IsChore = true;
		}

		public override void Destroy()
		{
			if (chores.Count > 0)
			{
				if (Desc.Scheme == ChoreScheme.SingleManaged || Desc.Scheme == ChoreScheme.SingleRebootManaged || Desc.Scheme == ChoreScheme.MultipleManaged)
				{
					//	自身が管理下の場合は Cancel しなければならない
					chores.CancelAll();
				}

				//	Listへの参照は外す
				chores.Clear();
			}

			base.Destroy();
		}

		public override bool Handle(object msg)
		{
			// Under the single and reboot schemes the list holds at most one chore, so only index
			// 0 needs checking.
			Chore chore = chores.Count > 0 ? chores[0] : null;

			switch (Desc.Scheme)
			{
				case ChoreScheme.SingleReboot:
				case ChoreScheme.SingleRebootManaged:
					//	リブート動作
					if (chore != null)
					{
						if (chore.IsExecuting)
						{
							chore.Cancel();
						}
						chores.RemoveAt(0);
					}
					chores.Add(Chore.Execute(handler(msg as T)));
					break;

				case ChoreScheme.Single:
				case ChoreScheme.SingleManaged:
					//	リブートしない動作
					if (chore != null)
					{
						if (chore.IsExecuting)
						{
							// A chore that is still running causes this message to be dropped, not
							// queued.
							break;
						}
						chores.RemoveAt(0);
					}
					chores.Add(Chore.Execute(handler(msg as T)));
					break;

				case ChoreScheme.Multiple:
					//	複数動作イケイケ
					Chore.Execute(handler(msg as T));
					break;

				case ChoreScheme.MultipleManaged:
					//	複数動作イケイケ、ただし終了した物は管理下から外す
					for (int i = 0; i < chores.Count; )
					{
						var cho = chores[i];
						if (cho.IsExecuting)
						{
							i++;
							continue;
						}

						chores.SwitchingRemoveAt(i);
					}
					chores.Add(Chore.Execute(handler(msg as T)));
					break;

				default:
					Debug.LogError("ChoreDispatchHandler.Handle(): Can't reach here: " + typeof(T).FullName);
					break;
			}

			// Returns false on every path, whatever the scheme.
			return false;
		}

		public override string Dump()
		{
			return handler.Method.DumpString() + " / " + Desc.Priority + " / " + Desc.Scheme;
		}

		protected override bool SetHandler(object handler_)
		{
			handler = handler_ as System.Func<T, IEnumerator>;
			return (handler != null);
		}

		protected override bool CompareHandler(object handler_)
		{
			return handler.Equals(handler_);
		}
	}
}
