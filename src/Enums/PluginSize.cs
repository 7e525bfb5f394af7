namespace rensaRen.Enums
{
    /// <summary>
    /// Размер кнопки плагина в меню
    /// </summary>
    public enum PluginSize
    {
        /// <summary>
        /// Большая кнопка (иконка 32x32)
        /// </summary>
        Large,

        /// <summary>
        /// Маленькая кнопка (иконка 16x16)
        /// </summary>
        Small
    }
}
