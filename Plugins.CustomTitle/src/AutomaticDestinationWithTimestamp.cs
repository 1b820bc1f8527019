using System;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Тип, представляющий данные из AutomaticDestination-файла и дату его последнего изменения.
    /// </summary>
    public class AutomaticDestinationWithTimestamp
    {
        private readonly AutomaticDestination automaticDestination;
        private readonly DateTime timestamp;

        /// <summary>
        /// Получить данные из AutomaticDestination-файла.
        /// </summary>
        public AutomaticDestination AutomaticDestination
        {
            get { return this.automaticDestination; }
        }

        /// <summary>
        /// Получить дату последнего изменения AutomaticDestination-файла.
        /// </summary>
        public DateTime Timestamp
        {
            get { return this.timestamp; }
        }

        /// <summary>
        /// Создать экземпляр <see cref="AutomaticDestinationWithTimestamp" />
        /// на основе данных AutomaticDestination-файла и даты его последнего изменения.
        /// </summary>
        /// <param name="automaticDestination">Данные из AutomaticDestination-файла.</param>
        /// <param name="timestamp">Дата последнего изменения AutomaticDestination-файла.</param>
        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            this.automaticDestination = automaticDestination;
            this.timestamp = timestamp;
        }
    }
}
