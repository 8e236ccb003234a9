using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WaterToss;
using Melvezo;

/// <summary>
/// 던전 아이템 뽑기 클래스
/// </summary>
/// 
public class CollectionPicker {
    /// <summary>
    /// Percent chances per drop level 1 to 4; together they cover 37 of the 100 points, so most
    /// rolls in the stage picker find no level.
    /// </summary>
    static readonly float[] LEVEL_PROBABILITIES = 
    { 
        20,     // 드랍레벨 1 확률
        10,     // 드랍레벨 2 확률
        5,      // 드랍레벨 3 확률
        2       // 드랍레벨 4 확률
    };

    /// <summary>
    /// 스테이지의 드랍아이템목록에서 조건에 맞는 드랍아이템들중 하나를 무작위로 뽑아서 보낸다
    /// </summary>
    /// <param name="stageNumber"></param>
    /// <returns></returns>
    public static GameData.Collection GetStageRandomCollection(int stageNumber) {
        GameData.Collection collection = null;
        
        // 전체 수집물 리스트 검사, 미획득 상태의 드랍대상 수집품 확률 계산
        // Begin.Stage 부터 End.Stage 사이에서 해당 스테이지에만 등장하는 수집품
        var dropList = Model.GameData.Collections.Values
            .Where(x => x.DropBegin <= stageNumber && stageNumber <= x.DropEnd && x.DropLevel == 0)
            .ToList();
        
        // Level-0 items belong to the stage itself and are drawn until every one of them has been
        // collected; only then do the weighted levels apply.
        if(0 < dropList.Count){
            // 드랍레벨 0 의 전체수집품을 모두 획득했으면 드랍리스트에서 삭제
            var allGot = true;
            for (int i = 0; i < dropList.Count; i++) {
                var item = dropList[i];
                if (!Model.GameInfo.Collections.ContainsKey(item.Id)) {
                    allGot = false;
                    break;
                }
            }
            if(allGot) dropList.Clear();
        }
        
        if( dropList.Count == 0 ){
            int targetLevel = 0;
            float randomValue = UnityEngine.Random.Range(0f, 100f);
            
            // Walks the bands in order, taking each one off the roll. With no buff, a roll of 32
            // misses 20 (12 left), hits 10 at the second band and gives level 2. The buff is added
            // to every band, so each one widens.
            for ( int i = 0; i < LEVEL_PROBABILITIES.Length; i++) {
                // 드랍 대상 확률
                float prop = LEVEL_PROBABILITIES[i];
                // 버프효과반영
                prop += BuffEffectBuffer.Instance.CollectionDropProbability;

                // 드랍수집품 뽑기
                if (randomValue <= prop) {
                    targetLevel = i + 1;
                    break;
                }
                
                randomValue -= prop;
            }

            // 등급조건에 하나라도 부합시 해당 등급 구간 수집품 리스트에서 뽑기
            if (targetLevel == 0) return null;

            dropList = Model.GameData.Collections.Values
                .Where(x => x.DropBegin <= stageNumber && stageNumber <= x.DropEnd && x.DropLevel == targetLevel)
                .ToList();

            // 해당 스테이지에 해당 등급 수집품 없을경우 (획득여부와 관계없이)
            if (dropList.Count == 0)
                return null;
        }
        
        // Random.Range with int arguments excludes the maximum, so every index is in range.
        collection = dropList[UnityEngine.Random.Range(0, dropList.Count)];
        
        return collection;
    }

    /// <summary>
    /// 에테르스카이 시스템의 획득 물품 
    /// </summary>
    /// <param name="level">현재 최고 스테이지에 대한 드랍레벨</param>
    /// <returns></returns>
    public static GameData.Collection GetRandomVoucherCollection(int level){
        GameData.Collection collection = null;
        
        var dropList = new List<GameData.Collection>();
                
        {
            int targetLevel = 0;
            // Drop levels are 1-based and clamped to the table. A level of 3 starts at index 2, so
            // only levels 3 and 4 can drop, and 0 or below is treated like 1.
            int startIndex = Mathf.Max(0, Mathf.Min(level, LEVEL_PROBABILITIES.Length) - 1);
            
            // 정규화된 확률 계산. 즉 [시작:끝] 구간 확률 합 
            float maxValue = 0;
            for (int i = startIndex; i < LEVEL_PROBABILITIES.Length; i++)
                maxValue += LEVEL_PROBABILITIES[i];

            // The roll is scaled to the sum of the bands still in play, so some level is always
            // chosen. For level 3: 5 + 2 = 7, and a roll of 6 gives level 4.
            float randomValue = UnityEngine.Random.Range(0, (float)maxValue);
            
            for(int i = startIndex; i < LEVEL_PROBABILITIES.Length; i++) {
                // 드랍수집품 뽑기, randomValue 는 이미 시작:끝] 구간 확률 합 기반으로 뽑인 수
                if( randomValue <= LEVEL_PROBABILITIES[i]) {
                    targetLevel = i + 1;
                    break;
                }
                
                // 현재 확률 구간에 해당 되지 않음. 다음 확률 구간으로 변경
                randomValue -= LEVEL_PROBABILITIES[i];
                
                // 마지막 순번까지 실패했을 경우 무조건 마지막에 드랍되도록 처리
                if(i + 1 == LEVEL_PROBABILITIES.Length) {
                    targetLevel = (i + 1);
                    break;
                }
            }

            // 등급조건에 하나라도 부합시 해당 등급 구간 수집품 리스트 생성
            if (targetLevel == 0) return null;

            // Unlike the stage picker, this ignores the stage range and what has already been
            // collected.
            dropList = Model.GameData.Collections.Values
                .Where(x => x.DropLevel == targetLevel)
                .ToList();

            // 해당 등급 수집품 없을경우 (획득여부와 관계없이)
            if (dropList.Count == 0)
                return null;
        }
                
        // 필터링된 확률 구간의 수집품 리스트에서 아이템 하나 무작위로 Pick
        collection = dropList[UnityEngine.Random.Range(0, dropList.Count)];
        
        return collection;   
    }
}
