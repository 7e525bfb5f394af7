using mp.Core;
using System.Collections;
using System.Linq;
using System.Management;

namespace rensaRen.Utils
{
    /// <summary>
    /// Методы для добавления регистрации в LanleTro
    /// </summary>
    public static class Registration
    {
        /// <summary>
        /// Строка, содержащая серийные номера всех жестких дисков
        /// </summary>
        public static string GetHdSerialNumbersString()
        {
            var serialNumbers = new System.Collections.Generic.List<string>();

            foreach (HardDrive o in HdCollection())
            {
                serialNumbers.Add(o.SerialNo);
            }

            return string.Join(":", serialNumbers);
        }

        /// <summary>
        /// Проверка, есть ли совпадения серийных номеров жестких дисков с ключом регистрации, отправленным из LanleTro
        /// </summary>
        /// <param name="remoteRegKey">Ключ регистрации</param>
        public static bool IsMatchHdSerialNumbers(string remoteRegKey)
        {
            var localSerial = Crypto.Decrypt(remoteRegKey, "<pass-phrase>", "<salt-value>",
                "SHA1", 3, "<init-vector>", 256).Split(':');
            var computerSerial = GetHdSerialNumbersString().Split(':');
            return localSerial.Intersect(computerSerial).Any();
        }

        /// <summary>
        /// Класс для получения информации о жёстком диске
        /// </summary>
        public class HardDrive
        {
            /// <summary>
            /// Конструктор
            /// </summary>
            public HardDrive()
            {
                SerialNo = null;
                Type = null;
                Model = null;
            }

            /// <summary>
            /// Модель жесткого диска
            /// </summary>
            public string Model { get; set; }
            /// <summary>
            /// Тип жесткого диска, получающийся по интерфейсу, 
            /// который использует винчестер для подключения - Win32_DiskDrive
            /// </summary>
            public string Type { get; set; }
            /// <summary>
            /// Серийный номер жёсткого диска
            /// </summary>
            public string SerialNo { get; set; }
        }

        /// <summary>
        /// Метод, возвращающий коллецию, содержащую информацию 
        /// о всех подключенных к системе жестких дисках
        /// </summary>
        public static ArrayList HdCollection()
        {
            ArrayList driveCol = new ArrayList();

            try
            {
                ManagementObjectSearcher moSearch = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                foreach (ManagementObject wmi_HD in moSearch.Get())
                {
                    var hd = new HardDrive
                    {
                        Model = wmi_HD["Model"].ToString(),
                        Type = wmi_HD["InterfaceType"].ToString()
                    };

                    driveCol.Add(hd);
                }
            }
            catch
            {
                // ignore
            }

            // Win32_PhysicalMedia 
            try
            {
                ManagementObjectSearcher moreSearch = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
                int i = 0;
                foreach (ManagementObject wmi_HD in moreSearch.Get())
                {
                    if (i < driveCol.Count)
                        ((HardDrive)driveCol[i]).SerialNo = wmi_HD["SerialNumber"]?.ToString().Trim() ?? "None";

                    i += 1;
                }
            }
            catch
            {
                // ignore
            }

            return driveCol;
        }
    }
}
