namespace ExprParser
{
    #region Интерфейсы

    ///<summary>
    ///Объекты, реализующие этот интерфейс, могут быть использованны в качестве узлов дерева вычисления выражения для его оптимизации
    ///</summary>
    public interface IOptExpr
    {
        ///<summary>
        ///Необходимо для получения текущего значения этого выражения
        ///</summary>
        ///<returns>Значение этого выражения</returns>
        object GetRes();

        ///<summary>
        ///Возвращает тип текущего выражения
        ///</summary>
        ///<returns>Тип выражения</returns>
        System.Type GetResType();

        ///<summary>
        ///Этот метод используется для подстановки значений вместо переменных
        ///</summary>
        ///<param name="sn">Значения числовых низлежащих переменных</param>
        ///<param name="ss">Значения строковых низлежащих переменных</param>
        ///<param name="so">Значения объектных низлежащих переменных</param>
        ///<param name="nn">Имена числовых низлежащих переменных</param>
        ///<param name="ns">Имена строковых низлежащих переменных</param>
        ///<param name="no">Имена объектных низлежащих переменных</param>
        ///<returns>Узел, в котором низлежашие перменные заменены на их текущие значения</returns>
        IOptExpr FixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no);

        ///<summary>
        ///Этот метод используется для подстановки обратно переменных вместо значений, которые были в них подставлены методом FixVarExprs
        ///</summary>
        ///<param name="nn">Имена числовых низлежащих переменных</param>
        ///<param name="ns">Имена строковых низлежащих переменных</param>
        ///<param name="no">Имена объектных низлежащих переменных</param>
        ///<returns>Узел, в котором низлежашие значения пременных снова заменены на сами переменные</returns>
        IOptExpr UnFixVarExprs(string[] nn, string[] ns, string[] no);

        ///<summary>
        ///Этот метод похож на FixVarExprs, но должен вызывается только в окончательном варианте
        ///</summary>
        ///<param name="sn">Значения числовых низлежащих переменных</param>
        ///<param name="ss">Значения строковых низлежащих переменных</param>
        ///<param name="so">Значения объектных низлежащих переменных</param>
        ///<param name="nn">Имена числовых низлежащих переменных</param>
        ///<param name="ns">Имена строковых низлежащих переменных</param>
        ///<param name="no">Имена объектных низлежащих переменных</param>
        ///<returns>Узел, в котором низлежашие перменные заменены на их текущие значения</returns>
        IOptExpr FinalFixVarExprs(double[] sn, string[] ss, object[] so, string[] nn, string[] ns, string[] no);

        ///<summary>
        ///Необходимо для замены переменной на другое выражение
        ///</summary>
        ///<param name="vn">Имя переменной</param>
        ///<param name="oe">Узел, на который необходимо произвести замену</param>
        ///<returns>Измененное выражение</returns>
        IOptExpr ReplaceVar(string vn, OptExprBase oe);

        ///<summary>
        ///Необходимо для определения списков свойств переменных (CHANGE, READ)
        ///</summary>
        void DeduseVarsTypes(System.Collections.Generic.HashSet<string> anvn, System.Collections.Generic.HashSet<string> asvn, System.Collections.Generic.HashSet<string> aovn,
            System.Collections.Generic.HashSet<string> gnvn, System.Collections.Generic.HashSet<string> gsvn, System.Collections.Generic.HashSet<string> govn,
            System.Collections.Generic.HashSet<string> lnvn, System.Collections.Generic.HashSet<string> lsvn, System.Collections.Generic.HashSet<string> lovn,
            bool CB_N, bool CB_S, 
            System.Collections.Generic.Dictionary<string, ExprContextArea> NumChecks, System.Collections.Generic.Dictionary<string, ExprContextArea> StrChecks);

        ///<summary>
        ///Сравнивает переданное выражение с этим выражением
        ///</summary>
        ///<param name="oe">Узел выражения, который необходимо сравнить с этим выражением</param>
        ///<returns>true, если выражения одинаковые, иначе false</returns>
        bool IsSame(IOptExpr oe);

        ///<summary>
        ///Необходимо для общей оптимизации выражения
        ///</summary>
        ///<param name="nvn">Список имен числовых переменных, возможных для замены на константы</param>
        ///<param name="svn">Список имен строковых переменных, возможных для замены на константы</param>
        ///<param name="ovn">Список имен объектных переменных, возможных для замены на константы</param>
        ///<returns>Узел, на место которого следует подставить текущий узел</returns>
        IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn);

        ///<summary>
        ///Используется для установки на операторы значений классов обертки
        ///</summary>
        ///<param name="wrapper">Класс обертки, к которому принадлежит оператор</param>
        void SetWrapper(OptExprWrapper wrapper);

        ///<summary>
        ///Заменяет в текущем выражении операторы доступа по индексу (в том числе атомарные) на соответствующие значения массивов
        ///</summary>
        void ClampLists();

        ///<summary>
        ///Перечисляет стадии для получения значения текущего выражения
        ///</summary>
        ///<returns>Список действий, которые необходимо выполнить в последовательном порядке для получения результата текущего выражения</returns>
        System.Collections.Generic.IEnumerable<System.Action> GetCalc();

        ///<summary>
        ///Метод, который производит сериализацию в текст текущего выражения
        ///</summary>
        ///<param name="nvn">Список имен числовых переменных, которые не должны быть заменены на константы</param>
        ///<param name="svn">Список имен строковых переменных, которые не должны быть заменены на константы</param>
        ///<param name="ovn">Список имен объектных переменных, которые не должны быть заменены на константы</param>
        ///<returns>Сериализация в виде текста текущего выражения</returns>
        string ToString(string[] nvn, string[] svn, string[] ovn);
    }

    ///<summary>
    ///Интерфейс для операторов вызова функций
    ///</summary>
    public interface IOptFuncExpr : IOptExpr
    {
        ///<summary>
        ///Выполняет проверку переданных параметров на соответствие их типов
        ///</summary>
        void CheckParams();
    }

    ///<summary>
    ///Интерфейс для операторов умножения
    ///</summary>
    public interface IOptMltExpr : IOptExpr
    {
        ///<summary>
        ///Проверяет, есть ли в отрицательных операторах отрицательные
        ///</summary>
        bool AnyNegative();

        ///<summary>
        ///Возвращает положительные операторы текущего оператора
        ///</summary>
        System.Collections.Generic.IEnumerable<OptExprBase> GetPositive();

        ///<summary>
        ///Возвращает отрицательные операторы текущего оператора
        ///</summary>
        System.Collections.Generic.IEnumerable<OptExprBase> GetNegative();
    }

    ///<summary>
    ///Интерфейс для операторов сложения
    ///</summary>
    public interface IOptPlusExpr : IOptExpr
    {
        ///<summary>
        ///Возвращает положительные операторы текущего оператора
        ///</summary>
        System.Collections.Generic.IEnumerable<OptExprBase> GetPositive();

        ///<summary>
        ///Возвращает отрицательные операторы текущего оператора
        ///</summary>
        System.Collections.Generic.IEnumerable<OptExprBase> GetNegative();
    }

    ///<summary>
    ///Интерфейс для операторов возведения в степень
    ///</summary>
    public interface IOptPowExpr : IOptExpr
    {
        ///<summary>
        ///Возвращает положительные операторы текущего оператора
        ///</summary>
        System.Collections.Generic.IEnumerable<OptExprBase> GetPositive();
    }

    #endregion
}

namespace ExprParser_implementation______
{
    ///<summary>
    ///Содержит значение математической операции
    ///</summary>
    public enum ArithOp
    {
        ///<summary>
        ///Undefined
        ///</summary>
        none,

        ///<summary>
        ///Сложение (plus operation)
        ///</summary>
        plus,

        ///<summary>
        ///Вычитание (minus operation)
        ///</summary>
        minus,

        ///<summary>
        ///Умножение (multiple operation)
        ///</summary>
        mlt,

        ///<summary>
        ///Деление (division operation)
        ///</summary>
        divide,

        ///<summary>
        ///Возведение в степень (power operation)
        ///</summary>
        pow
    }
}
