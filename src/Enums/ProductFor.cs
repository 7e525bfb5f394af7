namespace rensaRen.Enums
{
    /// <summary>
    /// Продукт, для которого предназначен плагин. Имена значений пишутся в имена папок, адреса хранилища,
    /// реестр и имена файлов меню, поэтому их написание менять нельзя
    /// </summary>
    public enum ProductFor
    {
        /// <summary>
        /// AutoCAD
        /// </summary>
        AutoCAD,

        /// <summary>
        /// Revit
        /// </summary>
        Revit,

        /// <summary>
        /// Renga
        /// </summary>
        Renga,

        /// <summary>
        /// nanoCAD
        /// </summary>
        nanoCAD
    }
}
