namespace Plugins.CustomTitle
{
    public partial class CustomTitleRetreiver
    {
        /// <summary>
        /// Файл общих правил, лежащий рядом со сборкой плагина.
        /// </summary>
        const string CommonRulesFileName = "title-analyzer.common.rules";

        /// <summary>
        /// Файл правил пользователя в папке содержимого плагина.
        /// </summary>
        const string LocalRulesFileName = "title-analyzer.rules";

        // Поля строки правила: процесс;шаблон заголовка;шаблон имени документа;замена для группы;замена для имени
        const int ProcessNameIndex = 0;
        const int RegExIndex = 1;
        const int SelectDocumentFromAppTitleRegExIndex = 2;
        const int InsertDocumentNameIntoRegExIndex = 3;
        const int SelectFromAppTitleRegExIndex = 4;

        static class Constants
        {
            public const string CommentSign = "#";
            public const char Delimiter = ';';
        }
    }
}
