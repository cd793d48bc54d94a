/*
 * Parses and builds the text frames exchanged over the WebSocket: items separated by '$', each
 * split into key and value at its first '='. Incoming frames go through createRecvPacket, which
 * reads MODE, SEQ, NAME and either ERROR or PRMS into properties. Replies are built with
 * createSendPacket or createSendPacketError and serialized by makePacket, which writes only MODE,
 * SEQ and RESULT.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DrataNor.ExECM
{
    public class Packet
    {

        public const char ITEM_DEVIDE = '$';
        public const char VALUE_DEVIDE = '=';


        // 정상
        public const int OK = 0;

        // 에러 종류
        public const int ERROR_PACKET = 98;
        /// <summary>
        /// Main uses this code for origin rejections and failed FUNC calls; ERROR_PACKET is set
        /// only by the parsing constructor.
        /// </summary>
        public const int ERROR_UNKNOWN = 99;


        // MODE	CONNECT
        // SEQ	0
        // NAME	ooooooooooooo
        // ERROR	xxxx-에러메시지 

        private string mMode;
        private int mSeq;
        private string mName;
        /// <summary>
        /// makePacket never writes this field, so it does not reach the client.
        /// </summary>
        private int mErrorCode;
        private string mData;



        // getter & setter
        public string Mode
        {
            get { return mMode; }
            set { mMode = value; }
        }

        public int Seq
        {
            get { return mSeq; }
            set { mSeq = value; }
        }

        public string Name
        {
            get { return mName; }
            set { mName = value; }
        }

        public int ErrorCode
        {
            get { return mErrorCode; }
            set { mErrorCode = value; }
        }


        public string Data
        {
            get { return mData; }
            set { mData = value; }
        }

        /// <summary>
        /// Private, so instances come only from the factory methods.
        /// </summary>
        private Packet()
        {

        }


        public static Packet createRecvPacket(String recv)
        {
            return new Packet(recv);
        }

        public static Packet createSendPacket(String mode, int seq, String data)
        {
            Packet p = new Packet();
            p.Mode = mode;
            p.Seq = seq;
            p.Data = data;
            return p;
        }

        public static Packet createSendPacketError(int seq, int errorCode, String errorMessage)
        {
            // The error code and the message travel together in RESULT: seq 5 with code 99
            // serializes as "MODE=ERROR$SEQ=5$RESULT=99\tmessage".
            return new Packet() { Mode = "ERROR", Seq = seq, Data = errorCode.ToString() + "\t" + errorMessage };
        }


        /// <summary>
        /// "MODE=FUNC$SEQ=7$NAME=open$PRMS=a=b" gives Mode FUNC, Seq 7, Name open and Data "a=b",
        /// because only the first '=' splits an item. Values cannot contain '$'. Items without '=',
        /// or starting with it, are skipped and unknown keys are ignored. A repeated key keeps its
        /// last value, and because ERROR and PRMS both fill Data, the later of the two wins. A null
        /// recv throws before the try is reached.
        /// </summary>
        private Packet(String recv)
        {
            List<String> Keys = new List<String>();
            List<String> Values = new List<String>();
            String[] items = recv.Split(ITEM_DEVIDE);

            foreach (String item in items)
            {
                int idx = item.IndexOf(VALUE_DEVIDE);
                if (idx > 0)
                {
                    Keys.Add(item.Substring(0, idx));
                    Values.Add(item.Substring(idx + 1));
                }
            }


            try
            {
                for (int i = 0; i < Keys.Count; i++)
                {
                    String key = Keys[i];
                    String value = Values[i];
                    if (key.Equals("MODE"))
                    {
                        this.mMode = value;
                    }
                    else if (key.Equals("SEQ"))
                    {
                        try
                        {
                            // A non-numeric SEQ becomes 0 rather than failing the whole packet.
                            this.mSeq = int.Parse(value);
                        }
                        catch (Exception)
                        {
                            this.mSeq = 0;
                        }
                    }
                    else if (key.Equals("NAME"))
                    {
                        this.mName = value;
                    }
                    else if (key.Equals("ERROR"))
                    {
                        this.mData = value;
                    }
                    else if (key.Equals("PRMS"))
                    {
                        this.mData = value;
                    }
                }

            }
            catch (Exception)
            {
                this.mErrorCode = ERROR_PACKET;
                this.mData = "TOKEN ERROR";
            }
        }


        public String makePacket()
        {
            StringBuilder sb = new StringBuilder();
            // Name and ErrorCode are not written, Data goes out under the key RESULT, and null
            // fields appear as empty text.
            sb.AppendFormat("{0}{1}{2}", "MODE", VALUE_DEVIDE, mMode);
            sb.Append(ITEM_DEVIDE);
            sb.AppendFormat("{0}{1}{2}", "SEQ", VALUE_DEVIDE, mSeq);
            sb.Append(ITEM_DEVIDE);
            sb.AppendFormat("{0}{1}{2}", "RESULT", VALUE_DEVIDE, mData);
            return sb.ToString();
        }

    }

}
