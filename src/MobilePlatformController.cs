/*
 * Connects game events to platform services through the injected toy module. After every finished
 * stage, cleared or not, it checks achievement thresholds for costumes, stamps, three-star stages
 * and accumulated mileage. Whenever the heart count or the heart push option changes, it reserves
 * or cancels one local push for the time the hearts will be full.
 */
using System;
using System.Linq;
using UnityEngine;
using Melvezo;
using static WaterToss.Model;

public class MobilePlatformController: Module {
	[Injection] ToyModule                               toy;

	/// <summary>
	/// Last priority and no Clear check, so the four checks run after every stage finish, failed
	/// ones included.
	/// </summary>
	[Handler(HandlerPriority.Last)]
	private void Handler( WaterTossController.StageFinished msg) {
        CheckCostumeAchievements();
        CheckStampAchievements();
        CheckStageAchievements();
        CheckMileageAchievements();
	}
    [Handler]
    private void Handler(WaterToss.GameInfo.HeartChanged msg) {
        UpdateHeartFullChargePush();
    }


    [Handler]
    private void Handler(WaterToss.OptionInfo.PushMessageHeartChanged msg) {
        UpdateHeartFullChargePush();
    }

    /// <summary>
    /// Reserves a push only when the option is on and hearts are below the maximum; otherwise it
    /// cancels, so full hearts or a disabled option leave no pending push.
    /// </summary>
    private void UpdateHeartFullChargePush() {
        if ( WaterToss.Model.OptionInfo.PushMessageHeart && WaterToss.Model.GameInfo.HeartCount < WaterToss.GameInfo.HEART_CHARGE_COUNT_MAX) {
            //start timer
            var fullChargedTime = WaterToss.Model.GameInfo.LastHeartChargedTime.ToLocalTime();
            // ETA is the last charge time plus missing hearts times minutes per heart; e.g. a
            // maximum of 5, 2 hearts and 30 minutes each give 3 × 30 = 90 minutes after the last
            // charge.
            var heartToCharge = WaterToss.GameInfo.HEART_CHARGE_COUNT_MAX - WaterToss.Model.GameInfo.HeartCount;
            var minToCharge = heartToCharge * WaterToss.GameInfo.HEART_CHARGE_MINUTE;
            var eta = fullChargedTime.AddMinutes( minToCharge );
            // Push slot 0 is the same one the cancel branch uses, so every change targets the same
            // reservation.
            toy.ReserveLocalPush( 0, WaterToss.Model.Localization.Format( 1218023067),  eta );
        } else {
            //stop timer
            toy.CancelLocalPush(0);
        }
    }

    private void CheckCostumeAchievements() {
        var cnt = WaterToss.Model.GameInfo.GetCostumeCount();

        // Each threshold is a separate if, so a count of 120 unlocks 5 and 100 but not 150, and
        // achievements already earned are requested again on later finishes.
        if ( cnt >= 5 ) {
            toy.UnlockAchievement( "ACHIEVEMENT_ID_COSTUME_5");
        }

        if ( cnt >= 100 ) {
            toy.UnlockAchievement( "ACHIEVEMENT_ID_COSTUME_100");
        }

        if ( cnt >= 150 ) {
            toy.UnlockAchievement( "ACHIEVEMENT_ID_COSTUME_150");
        }
    }

    private void CheckStampAchievements() {
        var cnt = WaterToss.Model.GameInfo.GetStampCount();

        if ( cnt >= 5 ) {
            toy.UnlockAchievement( "ACHIEVEMENT_ID_STAMP_5");
        }

        if ( cnt >= 10 ) {
            toy.UnlockAchievement( "ACHIEVEMENT_ID_STAMP_10");
        }

        if ( cnt >= 25 ) {
            toy.UnlockAchievement( "ACHIEVEMENT_ID_STAMP_25");
        }

        if ( cnt >= 50 ) {
            toy.UnlockAchievement( "ACHIEVEMENT_ID_STAMP_50");
        }
    }

    private void CheckStageAchievements() {
        // Only records with exactly 3 stars count toward stage achievements.
        var cnt = WaterToss.Model.GameInfo.ClearRecords.Values.Count( record => record.Star == 3);

        if ( cnt >= 50 ) {
            toy.UnlockAchievement( "ACHIEVEMENT_ID_STAGE_50");
        }

        if ( cnt >= 150 ) {
            toy.UnlockAchievement( "ACHIEVEMENT_ID_STAGE_150");
        }

        if ( cnt >= 300 ) {
            toy.UnlockAchievement( "ACHIEVEMENT_ID_STAGE_300");
        }
    }

    private void CheckMileageAchievements() {
        var mileage = WaterToss.Model.GameInfo.AccMileage;

        if ( mileage >= 100000 ) {
            toy.UnlockAchievement( "ACHIEVEMENT_ID_MILEAGE_100000");
        }
    }
}
