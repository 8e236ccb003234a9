using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Melvezo.Sample
{
    public class SampleChoreModule : Module
    {
        [SceneObject("UIRoot/Map_Panel/Friend_Button")]
        GameObject friendButtonObj;
        
        [Handler(KeyCode.F12)]
        void Handler_Clicked(InputModule.KeyDowned msg)
        {
            StartSample();
        }
        
        void StartSample()
        {
            Debug.Log("----메소드를 Chore 로 바로 실행시키기----");
            Chore.Execute(Method01);
            
            // The same method can be cancelled, reset and started again through the returned Chore
            // handle.
            Chore chore = Chore.Execute(Method01);
            chore.Cancel();
            chore.Reset();
            chore.Execute();
            
            Debug.Log("----작업이 여러번 실행될 수 있어서 자신만의 저장공간을 가져야 하는 경우----");
            
            // Each Chore01 instance keeps its own value, so two runs do not share state.
            for (int iChore = 0; iChore < 2; iChore ++)
            {
                Chore01 sampleChore = new Chore01(iChore);
                sampleChore.Execute();
            }
        }
        
        IEnumerator Method01()
        {
            yield return WaitFor.FixedUpdate();
            yield return WaitFor.Update();
            yield return WaitFor.OnDisplaying();
            yield return WaitFor.Seconds(1.5f);
            
            // Yielding an IEnumerator directly runs it inline and resumes here only after it
            // finishes.
            yield return Method02();
            // Random.value is in [0, 1], so each branch is taken about half the time.
            if (Random.value > 0.5f)
            {
                yield return Method03(2);
            }
            else
            {
                yield return Method03(3);
            }
            
            yield return Chore.Execute(Method04); // 외부 Chore 실행을 기다립니다.
            
            // The handle is null here, so this only shows the yield form for a Chore received from
            // elsewhere.
            Chore passedChore = null;
            yield return passedChore; // 전달 받은 Chore 를 실행시키고 기다립니다.
        }
        
        public class Message01 : MessageBase
        {
            public int Value;
        }
        
        public class Message02 : MessageBase
        {
            public int Value;
        }
        
        public class Message03 : MessageBase
        {
            public int Value;
        }
        
        IEnumerator Method02()
        {
            // The dispatch is delayed by one second so that the wait below is registered before
            // the message arrives.
            GameSystem.DelayedDispatch(1.0f, new Message01());
            yield return WaitFor.Message<Message01>();
            
            Message01 msg01 = new Message01();
            msg01.Value = 42;
            GameSystem.DelayedDispatch(1.0f, msg01);
            
            ChoreSignalMessage<Message01> w01 = WaitFor.Message<Message01>();
            yield return w01;
            // Message is read only after the yield, because it is filled in when the message is
            // handled.
            Debug.Log("메세지의 내용은: " + w01.Message.Value);
            
            // 여러개의 서로 다른 메세지들 중 하나를 기다린다.(다른 메세지에 우선권을 두지 않음)
            // WaitFor.Message 를 호출하여 각각 기다릴수도 있지만 Expire 를 달거나 Ignore 기능과 완료 시점 등을 조정하기에 용이하다.
            
            Message02 msg02 = new Message02();
            msg02.Value = 13;
            GameSystem.DelayedDispatch(1.0f, msg02);
            
            ChoreSignalMessages<Message01, Message02> w02 = WaitFor.Messages<Message01, Message02>();
            yield return w02;
            // Only the message that arrived first is set; the other stays null because its handler
            // is unregistered.
            if (w02.Message1 != null) // 어떤 메세지가 도착했는지는 각각 확인할 수 있다.
            {
                Debug.Log("Message01 이 도착: " + w02.Message1.Value);
            }
            if (w02.Message2 != null)
            {
                Debug.Log("Message02 가 도착: " + w02.Message2.Value);
            }
            
            // WaitForMessages 를 안전하게 중간에 멈추게 할 수 있다.
            
            Message03 msg03 = new Message03();
            msg03.Value = 77;
            GameSystem.DelayedDispatch(1.0f, msg03);
            
            // The two strings are name filters for the first two message types; the third waits
            // without a filter.
            ChoreSignalMessages<Message01, Message02, Message03> w03 = WaitFor.Messages<Message01, Message02, Message03>("Login_Button", "Server");
            yield return w03;
            
            // 미리 등록이 필요한 방식과 유연한 방식의 조합이 가능하다.
            WaitForMessages w04 = WaitFor.Messages();
            w04.Kind<Message01>("Name", HandlerPriority.Default);
            // Message02 is handled with Early priority, so it is seen before Default handlers of
            // the same message.
            w04.Kind<Message02>(null, HandlerPriority.Early);
            // Without Expire this wait never ends unless a message arrives.
            w04.Expire(2.0f);
            yield return w04;
            
            // Message holds the base type, so a cast is needed; it is null when the wait expired.
            Message01 sampleMsg1 = w04.Message as Message01;
            if (sampleMsg1 != null)
            {
                Debug.Log("Message01 도착: " + sampleMsg1.Value);
            }
            if (w04.IsExpired == true)
            {
                Debug.Log("메세지가 오지 않고 2초가 지나버렸다.");
            }
            
            // Cancelling after the wait has already completed still sets IsCanceled.
            w03.Cancel(); // 메세지가 도착하지 않았더라도, 누군가가 임의로 기다림을 중단시키는 것도 가능하다.
            if (w03.IsCanceled == true)
            {
                Debug.Log("누군가가 직접 취소시켰다.");
            }
            
            // ChoreReturn for C#
            WaitForReturn<int> w07 = WaitFor.Return(Method05()); // 작업을 실행하고 반환 값을 받는다.
            yield return w07;
            Debug.Log("Return is : " + w07.Value);
        }
        
        IEnumerator Method03(int value)
        {
            yield return WaitFor.Update();
            Debug.Log("인자를 넘겨받아서 여러가지 로직을 처리할 수 있다.: " + value);
            // The caller passes only 2 or 3, so BreakAllChain is not reached in this sample.
            if (value == 42)
            {
                yield return ChoreInstruction.BreakAllChain(); // 메서드 실행을 중간에 멈춘다.
            }
        }
        
        IEnumerator Method04()
        {
            yield return null;
        }
        
        /// <summary>
        /// Yields either return a value, which ends the wait, or pass a control instruction to the
        /// scheduler.
        /// </summary>
        IEnumerator<ChoreReturn<int>> Method05()
        {
            if (RandomEx.CoinToss() == true)
            {
                yield return ChoreReturn.Return(42); // Chore가 스스로 값을 반환한다.
            }
            yield return ChoreReturn.Control(WaitFor.Update());
            yield return ChoreReturn.WaitFor.Update(); // Chore 를 제어한다.
        }
        
        // 실행하면 종료될 때까지 재실행되지 않고, 소량의 가비지를 만든다.
        // 주로 메서드의 여러개의 스코프(조건문, 분기문 등..)을 쉽게 이동하기 위한 코루틴의 기능을 그대로 사용하기 위해 임시로 만들어진다.
        // WaitFor 에서 반환되는 Enumerator 는 클래스 내부에서 재사용되며 한 번에 하나만 동시에 사용될 수 있다(IsTriggered)
        // 여러 메서드에서 중간에 취소시킬 필요가 없는 기능들이라면 이쪽을 이용하는 것이 퍼포먼스 면에서 유리할 수 있다.(기본 원칙은 Chore를 사용)
        
        class Chore01 : ChoreBase
        {
            /// <summary>
            /// This is per-instance state, which is why a ChoreBase subclass is used rather than a
            /// plain method.
            /// </summary>
            int value;
            
            public Chore01(int value_)
            {
                value = value_;
                
                AllocateResource();
            }
            
            /// <summary>
            /// Starting the same instance again while it is running does not run Start twice.
            /// </summary>
            public override IEnumerator Start()
            {
                yield return WaitFor.OnDisplaying();
                
                Debug.Log("Chore01.Start(): " + value);
            }
            
            /// <summary>
            /// End is where the resource taken in the constructor is released.
            /// </summary>
            public override void End(Chore chore)
            {
                DeallocateResource();
            }
            
            void AllocateResource()
            {
                
            }
            void DeallocateResource()
            {
                
            }
        }
    }
}
