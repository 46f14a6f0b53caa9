/*
 * Reads an operator statement by a first byte and a code byte, then hands the rest of the stream
 * to the chosen class's Load. Return and halt read nothing more.
 */
using System.IO;

namespace StmParser
{
    public abstract class OperStmBase : StmBase
    {
        public static new OperStmBase Load(BinaryReader br, StmBlock[] bls)
        {
            OperStmBase res;
            var cat = br.ReadByte();
            var code = br.ReadByte();
            // The two bytes form one key, so a first byte of 4 and a code of 2 give 0x402. An
            // unknown pair throws with the text "first.code".
            switch (cat << 8 | code)
            {
                case 0x303: res = OperGetKeyTrigger.Load(br); break;
                case 0x383: res = OperConstGetKeyTrigger.Load(br); break;
                case 0x304: res = OperGetMousePos.Load(br); break;
                case 0x401: res = OperJump.Load(br, bls); break;
                case 0x402: res = OperJumpIf.Load(br, bls); break;
                case 0x403: res = OperCall.Load(br, bls); break;
                case 0x483: res = OperConstCall.Load(br, bls); break;
                case 0x404: res = new OperReturn(); break;
                case 0x405: res = new OperHalt(); break;
                default: throw new UnknownOperatorException(null, cat + "." + code);
            }
            return res;
        }
    }
}
