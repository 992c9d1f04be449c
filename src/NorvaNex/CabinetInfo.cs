namespace NorvaNex
{
    /// <summary>Данные абонента с сайта: строка ответа и разобранные поля.</summary>
    internal class CabinetInfo
    {
        public string Raw = "";
        public string Name = "";
        /// <summary>"dd.MM.yyyy", "∞" или пусто, если абонент не найден.</summary>
        public string To = "";
        /// <summary>Дней от сегодня до To; null для ∞ или без даты.</summary>
        public int? DaysLeft;
    }
}
