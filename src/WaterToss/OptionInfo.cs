/*
 * Holds the saved user settings: music, effects, vibration, two push-notification switches and the
 * selected costume id. Most property setters act only when the value actually changes; BGM, both
 * push switches and the costume id then dispatch a message through Melvezo.GameSystem so listeners
 * can react. Serialize writes every value into a SettingInfo object. Deserialize reads it back,
 * defaulting missing flags to true.
 */
using UnityEngine;


namespace WaterToss
{
    /// <summary>
    /// 저장되는 설정
    /// </summary>
	public class OptionInfo
	{
        /// <summary>
        /// Kept behind the BGM property so that changes made through it dispatch BGMChanged;
        /// Initialize and Deserialize write this field directly and send no message.
        /// </summary>
        private bool bgm = true;
        public bool Effect = true;
        private bool vibrate = true;

        private bool pushMessageHeart = true;
        private bool pushMessageTicket = true;

        public bool BGM 
        {
            get { return this.bgm; }
            set 
            {
                // Assigning the value it already has sends no message.
                if (this.bgm != value) 
                {
                    this.bgm = value;
					Melvezo.GameSystem.Dispatch( new BGMChanged(), null );
                }
            }
        }

        public bool Vibrate {
            get { return this.vibrate; }
            set {
                // Where the device cannot vibrate, any assignment stores false, including a true
                // loaded from disk.
                if (SystemInfo.supportsVibration == false)
                    value = false;

                if (this.vibrate != value) {
                    this.vibrate = value;
                }
            }
        }

        /// <summary> 하트 수급 알림 메시지 설정. </summary> 
        public bool PushMessageHeart {
            get { return this.pushMessageHeart; }
            set {
                if (this.pushMessageHeart != value) {
                    this.pushMessageHeart = value;
                    var msg = new PushMessageHeartChanged();
                    // Listeners read the new state from Active rather than from this object.
                    msg.Active = value;
                    Melvezo.GameSystem.Dispatch(msg, null);
                }
            }
        }

        /// <summary> 티켓 수급 알림 메시지 설정. </summary> 
        public bool PushMessageTicket {
            get { return this.pushMessageTicket; }
            set {
                if (this.pushMessageTicket != value) {
                    this.pushMessageTicket = value;
                    var msg = new PushMessageTicketChanged();
                    msg.Active = value;
                    Melvezo.GameSystem.Dispatch(msg, null);
                }
            }
        }

        private int selectedCostumeId = 0;

        public int SelectedCostumeId {
            get { return this.selectedCostumeId; }
            set {
                // The message carries no data, so listeners must read SelectedCostumeId
                // themselves.
                if (this.selectedCostumeId != value) {
                    this.selectedCostumeId = value;
                    Melvezo.GameSystem.Dispatch(new CostumeSelectionChanged(), null);
                }
            }
        }

        public void Initialize() 
		{
            // bgm is set directly, so no BGMChanged goes out; the push setters dispatch only if a
            // value was false, since the fields start as true.
            this.bgm = true;
            this.Effect = true;
            this.PushMessageHeart = true;
            this.PushMessageTicket = true;

            // Both branches go through the Vibrate setter, which would force false on unsupported
            // devices anyway.
            if( SystemInfo.supportsVibration == true ) {
                this.Vibrate = true;
            } else {
                this.Vibrate = false;
            }
		}


		// ***** 로컬파일 Serialize, Deserialize
		#region Serialize, Deserialize
		public void Deserialize (Newtonsoft.Json.JsonTextReader stream) {
            DeserializeSettingInfo(stream);
		}

		public void Serialize (Newtonsoft.Json.JsonTextWriter w) {
            SerializSettingInfo(w);
        }

        private void DeserializeSettingInfo(Newtonsoft.Json.JsonTextReader r) {
            // A missing key loads as on, the preset of Initialize.
            bool value = false;

            // If SettingInfo is absent, every setting keeps its current value.
            if (r.FindProperty("SettingInfo")) {
                if (!r.FindObject("BGM", out value)) value = true;
                this.bgm = value;

                if (!r.FindObject("Effect", out value)) value = true;
                this.Effect = value;

                if (!r.FindObject("Vibrate", out value)) value = true;
                // Loaded through the setter, so the device check in Vibrate applies to saved
                // values.
                this.Vibrate = value;

                if (!r.FindObject("PushMessageHeart", out value)) value = true;
                // Loaded through the setters, so a value that differs from the current one
                // dispatches its change message during loading.
                this.PushMessageHeart = value;

                if (!r.FindObject("PushMessageTicket", out value)) value = true;
                this.PushMessageTicket = value;

                // Written straight into the field, so no CostumeSelectionChanged is sent.
                r.FindObject("SelectedCostumeId", out selectedCostumeId);
            }       
        }

        private void SerializSettingInfo(Newtonsoft.Json.JsonTextWriter w) {
            w.WriteStartObject("SettingInfo");
            // Values are read through the properties, which return the stored fields unchanged.
            w.WriteKeyValue("BGM", this.BGM);
            w.WriteKeyValue("Effect", this.Effect);
            w.WriteKeyValue("Vibrate", this.Vibrate);
            w.WriteKeyValue("PushMessageHeart", this.PushMessageHeart);
            w.WriteKeyValue("PushMessageTicket", this.PushMessageTicket);
            w.WriteKeyValue("SelectedCostumeId", this.SelectedCostumeId);
            w.WriteEndObject();
        }
		#endregion

        /// <summary>
        /// Empty message; receivers check OptionInfo.BGM for the new state.
        /// </summary>
        public class BGMChanged : Melvezo.MessageBase {			

		}

        public class PushMessageHeartChanged : Melvezo.MessageBase {

            public bool Active = false;
        }

        public class PushMessageTicketChanged : Melvezo.MessageBase {

            public bool Active = false;
        }

        public class CostumeSelectionChanged : Melvezo.MessageBase {

        }
    };
}
