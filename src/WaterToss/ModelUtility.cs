/*
 * Builds display text for a costume's unlock condition and progress. Achievement-based costumes
 * delegate to AchievementController, shop costumes map the sale type to a fixed localized key, and
 * owned costumes short-circuit to a fixed "owned" text at 100 percent.
 */
using UnityEngine;

using System;

namespace WaterToss
{
	public class ModelUtility
	{
		/// <summary> 의상 해금 조건 텍스트 생성. </summary> 
		public static void BuildCondition(GameData.Nana costumeData, out string conditionText) 
		{
			// "???" is kept when the data is null, and also for shop sale types other than Mileage
			// and PremiumPeriod.
			conditionText = "???";
			if (costumeData == null)
				return;

			// The achievement check comes first, so a costume with both an achievement and a shop
			// sale shows the achievement condition.
			if (costumeData.Achievement != null) {
				conditionText = AchievementController.GetConditionText(costumeData.Achievement);
			} else if (costumeData.ShopSale != null) {
				switch (costumeData.ShopSale.Type) {
				case GameData.ShopSaleType.Mileage :
					conditionText = Model.Localization.Format(4024710780u); // 마일리지.
					break;

				case GameData.ShopSaleType.PremiumPeriod :
					conditionText = Model.Localization.Format(2062443334u); // 프리미엄 멤버십.
					break;
				}
			}
		}

		/// <summary> 의상 달성률을 생성. </summary>
		public static void BuildAchievementRate(GameData.Nana costumeData, GameInfo.CostumeInfo costumeInfo, 
			out string achievementRateText, out int achievementRateInPercent) 
		{
			achievementRateText = string.Empty;
			achievementRateInPercent = 0;
			if (costumeData == null || costumeInfo == null)
				return ;

			// An acquired costume skips the achievement query and reports 100.
			if (costumeInfo.State == GameInfo.CostumeInfo.CostumeState.Acquired) {
				achievementRateText = Model.Localization.Format(2360936772u); // 보유중.
				achievementRateInPercent = 100;
				return ;
			}

			// Without an achievement, the text stays empty and the rate stays 0.
			if (costumeData.Achievement != null) {
				AchievementController.GetAchievementRate(costumeData.Achievement, out achievementRateText, out achievementRateInPercent);
			}
		}
	}
}
