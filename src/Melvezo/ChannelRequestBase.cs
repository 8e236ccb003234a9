/*
 * Stores a request's reply, success and channel-closed bits together with a 28-bit match id in the
 * single Flag field, with IsRequesting read and written as the inverse of the reply bit.
 */
namespace Melvezo
{	
    public class ChannelRequestBase : RequestBase
	{
		[RequestReply]
        public RequestFlag Flag;

		public bool IsRequesting
		{
			get { return !IsReplying; }
			set { IsReplying = !value; }
		}

        public bool IsReplying
        {
            get { return GetFlag(RequestFlag.Reply); }
			set { SetFlag(RequestFlag.Reply, value); }
		}

		public bool Success
        {
            get { return GetFlag(RequestFlag.Success); }
			set { SetFlag(RequestFlag.Success, value); }
		}

		public bool ChannelClosed 
		{
			get { return GetFlag(RequestFlag.ChannelClosed); }
			set { SetFlag(RequestFlag.ChannelClosed, value); }
		}

        public int MatchId
        {
			get { return (int)(Flag) & 268435455; }
			// Setting MatchId replaces the whole Flag with the masked id and clears every other
			// bit, so assign it before setting Reply, Success or ChannelClosed.
			set { Flag = (RequestFlag)(value & 268435455); }
		}

		public static int GetNextMatchId(int id)
		{
			// Ids wrap within the low 28 bits: 268435455 increments to 268435456, which masks back
			// to 0.
			id++;
			return id & 268435455;
		}

        public void SetChannelClosed()
        {
			Success = false;
			ChannelClosed = true;
		}

        void SetFlag(RequestFlag flag, bool on)
        {
			Flag = on
						 ? Flag | flag
						 : Flag & ~flag;
		}

        bool GetFlag(RequestFlag flag)
        {
			return (Flag & flag) != 0;
		}
    }
}
