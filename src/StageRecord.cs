using System;
using System.Collections.Generic;


public class StageRecord
{
   public string Id;          //레코드 키값. 서버와 연동
   public int Stage;          //실제 스테이지 번호
   public float Time;         //클리어까지 걸린 시간 (타임어택용)
   public int Star;           //스타 점수
   public int EarnedGold;     //이 스테이지 클리어로 인해 얻은 게임 골드 수치
   public int EarnedMileage;  //이 스테이지 클리어로 인해 얻은 마일리지 수치
   public DateTime Timestamp; //클리어한 시간
   public DateTime FirstClearTime; //첫 클리어한 시간
   public int TryCount;       //클리어하기까지 시도한 횟수(초과해서 실패한 횟수는 기록 X)

   /// <summary>
   /// Maps ItemId to the count used for the clear.
   /// </summary>
   public Dictionary<string,int> ClearUsedItems = new Dictionary<string, int>();    //클리어시 사용된 리소스정보(ItemId, Count)
}
