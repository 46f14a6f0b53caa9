namespace StmParser
{
	#region Virtual types (for future)
	
    ///<summary>
    ///Задает режим читания/записи переменной
    ///</summary>
    public enum VarAccessT
    {
        ///<summary>
        ///Undefined
        ///</summary>
        none,

        ///<summary>
        ///Только чтение (read-only access)
        ///</summary>
        read_only,

        ///<summary>
        ///Инициируемое чтение/запись (initialized-only access)
        ///</summary>
        init_only,

        ///<summary>
        ///Чтение/запись (read-write access)
        ///</summary>
        write_only
    }

    ///<summary>
    ///Вызывается по окончании выполнения скрипта
    ///</summary>
    public delegate void StopCallback();

    ///<summary>
    ///Буфер вывода (для будущего)
    ///</summary>
    public sealed class OutputBuffer
    {
    }

    ///<summary>
    ///Набор приостановленных вызовов (для будущего)
    ///</summary>
    public sealed class SuspendedCallSet
    {
    }
	
	#endregion

	///<summary>
	///Содержит значения, определяющие знак сравнения
	///</summary>
    public enum comprT
    {
		///<summary>
		///Равно (equal)
		///</summary>
        Equal=1,

		///<summary>
		///Меньше (less)
		///</summary>
        less=2,

		///<summary>
		///Больше (more)
		///</summary>
        more=3
    }

    ///<summary>
    ///Интерфейс для операторов перехода в блоки и методов
    ///</summary>
    public interface IFileRefStm
    {
        ///<summary>
        ///Возвращает ссылки на блоки, к которым производится доступ из данного блока
        ///</summary>
        System.Collections.Generic.IEnumerable<StmBlockRef> GetRefs(); 
    }

    ///<summary>
    ///Оператор вызова: блок разделяется после него
    ///</summary>
    public interface ICallOper
    {
    }

    ///<summary>
    ///Оператор, выбирающий следующий блок
    ///</summary>
    public interface IJumpCallOper
    {
    }

    ///<summary>
    ///Оператор, после которого остаток блока недостижим
    ///</summary>
    public interface IContextJumpOper
    {
    }

}
