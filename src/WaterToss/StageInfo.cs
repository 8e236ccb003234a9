/*
 * Tracks the running state of one stage: time limit and countdown, star thresholds, clear flags,
 * bonuses and harvested points. Setup fills it from a city's data and dispatches Setted. Update is
 * then called repeatedly with elapsed time; it counts down board stages and dispatches warning and
 * time-over messages. The TimeExpanding property and the nested message classes let other code
 * pause the countdown and react to its events.
 */
using System;
using UnityEngine;
using Melvezo;

namespace WaterToss
{
	public class StageInfo
	{

      public int Number;
		public WaterTank.SimulationType Type;
		public float TimeLimit;
		public float Star3TimeLimit;
		public float Star2TimeLimit;
      public float TimeLeft;

      public string Tutorial2Desc;
      public int Tutorial2ImageIndex;
      public bool Rearranging;
		public bool Cleared;     //클리어에 대한 시간제한과 관계없이 클리어를 하면 플래그 셨됨
      public bool FirstCleared;  //해당 스테이지를 처음으로 클리어했을 경우만 세팅
		public bool TimeWarned;
		public bool TimeExpanded;

      private bool timeExpanding;

		public bool PointBonus;
		public int PointBonusMultiplier;

      public bool UsedBlueStaff;

		public int UnlimitedItemId;    //무제한 아이템 클리어(2015.12.30)
		public int HarvestedPoint;	// 결과점수
      public int LastHarvestedPointForUI;
      public float MileageBonusMultiplier;
      public int SharkFeedingCount;

      public Vector2 TutorialFocusPoint;
      public float TutorialFocusPointTime;


      public StageInfo()
		{
		}

      public bool IsTimeOver
		{
			get
			{
            // Stages with no time limit (TimeLimit 0) never count as over; Update sets TimeLeft to
            // exactly 0 only when time has really run out.
            return TimeLimit > 0f && TimeLeft == 0f;
			}
		}
      public int Star
      {
         get
         {
            // With TimeLimit 60 and Rank3Limit 20, Star2TimeLimit is 40: 15 seconds elapsed gives
            // 3 stars, 30 gives 2, 45 gives 1.
            if (this.TimeElapsed < Star3TimeLimit)
               return 3;
            else if (this.TimeElapsed < Star2TimeLimit)
               return 2;
            return 1;

      }
      }
      public float TimeElapsed
      {
         get
         {
            return TimeLimit - TimeLeft;
         }
      }
      public bool TimeExpanding
      {
         get
         {
            return timeExpanding;
         }
         set
         {
            // Messages go out only when the value changes, so repeated sets do not dispatch again.
            if (timeExpanding != value)
            {
               timeExpanding = value;
               if (timeExpanding)
               {
                  GameSystem.Dispatch(new TimeExpandingStarted());
               }
               else
               {
                  GameSystem.Dispatch(new TimeExpandingFinished());
               }
            }
         }
      }

		public class Setted : MessageBase
		{
		}
      public class TimeWarning : MessageBase
		{
		}
		public class TimeExpandingStarted : MessageBase
		{
		}
		public class TimeExpandingFinished : MessageBase
		{
		}
		public class TimeOvering : MessageBase
		{
		}
		public class TimeOvered : MessageBase
		{
		}
		public class HarvestedPointChanged : MessageBase
		{
         public int Point;
		}
		public void Update (float time)
		{
         // No countdown while rearranging or after a clear.
         if (Rearranging || Cleared)
			{
				return;
			}
         // Only board stages count down, and not while time is being expanded.
         if (Type == WaterTank.SimulationType.Board && 0f < TimeLeft && !TimeExpanding)
			{
            TimeLeft -= time;
            if (TimeLeft <= 0f)
				{
               // TimeLeft is held just above zero while TimeOvering is dispatched; if
               // TimeExpanding is set when the dispatch returns, the stage is not over and the
               // countdown pauses, otherwise TimeLeft drops to 0 and TimeOvered follows.
               TimeLeft = 0.001f;
               GameSystem.Dispatch(new TimeOvering());
               if (!TimeExpanding)
					{
                  TimeLeft = 0f;
                  GameSystem.Dispatch(new TimeOvered());
					}
				}
				else if (TimeLeft <= 30f && !TimeWarned)
				{
					// TimeWarned limits the 30-second warning to once per Setup.
					TimeWarned = true;
               GameSystem.Dispatch(new TimeWarning ());
				}
			}

		}

      public void Setup(int number, GameData.City city, bool bRetry, bool bLastFailed)
		{
         Number = number;
         Type = city.SimulationType;
         if (!bLastFailed)
         {
            TimeLimit = city.TimeLimit;
            TimeLimit += BuffEffectBuffer.Instance.StageTimeLimit;
         }
         else
         {
            // After a failure the previous TimeLimit is kept and extended by 3 seconds plus the
            // retry buff, so each further failure adds to it again.
            TimeLimit += 3;
            TimeLimit += BuffEffectBuffer.Instance.StageRetryTimeBonus;
         }
         Star3TimeLimit = city.Rank3Limit;
         // Midpoint between the full limit and the 3-star limit, computed before the pinball
         // override, so pinball stages use the city limit here.
         Star2TimeLimit = (TimeLimit + Star3TimeLimit) * 0.5f;

         // 핀볼 게임 모드는 일괄적으로 45초
         if (Type == WaterTank.SimulationType.Pinball)
         {
            TimeLimit = 45f;
         }

         TimeLeft = TimeLimit;
         Tutorial2Desc = city.Tutorial;
         Tutorial2ImageIndex = city.TutorialImageIndex;
         Cleared = false;
         FirstCleared = false;
         PointBonus = false;
         PointBonusMultiplier = 2;
         // The backing field is reset directly, so no expanding-finished message is dispatched.
         timeExpanding = false;
         TimeExpanded = false;
         TimeWarned = false;
         UsedBlueStaff = false;
         UnlimitedItemId = city.UnlimitedItemId;
         MileageBonusMultiplier = 1f;
         LastHarvestedPointForUI = 0;

         TutorialFocusPoint = city.TutorialFocusPoint;
         TutorialFocusPointTime = city.TutorialFocusPointTime;

         ClearPointStats();
         GameSystem.Dispatch(new Setted());
      }


      public void ClearPointStats()
      {
         HarvestedPoint = 0;
         SharkFeedingCount = 0;
      }

      public int ConvertPointToMileage(int point)
      {
         return Mathf.RoundToInt(MileageBonusMultiplier * point);
      }
   }
}
