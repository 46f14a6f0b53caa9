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
        init_only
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

}
