/*
 * Declares the console-style input and output operations used by the runtime: peeking and reading
 * single characters, ref-based reads for each primitive type and string, line skipping, and
 * writing objects, raw pointers and line ends.
 */
using System;

namespace PABCSystem
{
	///<summary>
	///Класс для работы с вводом/выводом при выполнении программы на "Скрипте Стэк-машины"
	///</summary>
    public interface IOSystem
    {
        int peek();
        Char read_symbol();
        void read(ref Int32 x);
        void read(ref Double x);
        void read(ref Char x);
        void read(ref String x);
        void read(ref Byte x);
        void read(ref SByte x);
        void read(ref Int16 x);
        void read(ref UInt16 x);
        void read(ref UInt32 x);
        void read(ref Int64 x);
        void read(ref UInt64 x);
        void read(ref Single x);
        void read(ref Boolean x);
        void readln();
        void write(object obj);
        /// <summary>
        /// Because this overload takes a raw pointer, implementers and callers need an unsafe
        /// context.
        /// </summary>
        unsafe void write(void* p);
        void writeln();
    }
}
