/*
 * Defines the save and query messages for system settings and experiment setups, along with their
 * replies. Commands are read-only interfaces over settable classes, and replies are classes behind
 * empty marker interfaces.
 */
using System;
using System.Collections.Generic;

namespace Pegasus.Common.Contracts.DataEngine
{
    public interface ISystemSettingSaveCommand
    {
        Guid CorrelationId { get; }
        /// <summary>
        /// One save command carries one SystemSettingData, while a query reply returns a list.
        /// </summary>
        SystemSettingData SettingData { get; }
    }

    public class SystemSettingSaveCommand : ISystemSettingSaveCommand
    {
        public Guid CorrelationId { get; set; }
        public SystemSettingData SettingData { get; set; }
    }

    public interface ISystemSettingQueryCommand
    {
        Guid CorrelationId { get; }
    }

    public class SystemSettingQueryCommand : ISystemSettingQueryCommand
    {
        public Guid CorrelationId { get; set; }
    }

    public interface ISystemSettingSaveReturnEvent
    {
    }

    /// <summary>
    /// Pairs with ISystemSettingSaveReturnEvent; the class name is spelled differently from its
    /// interface, so a search on one name does not find the other.
    /// </summary>
    public class SystemSetingSaveReturnEvent : ISystemSettingSaveReturnEvent
    {
        public bool IsSucceeded { get; set; }
        public Guid CorrelationId { get; set; }
    }

    public interface ISystemSettingQueryReturnEvent
    {
    }

    public class SystemSetingQueryReturnEvent : ISystemSettingQueryReturnEvent
    {
        public Guid CorrelationId { get; set; }
        public bool IsSucceeded { get; set; }
        /// <summary>
        /// SettingDataList is null unless it is set, even when IsSucceeded is true.
        /// </summary>
        public List<SystemSettingData> SettingDataList { get; set; }
    }

    public interface IExperimentSetupSaveCommand
    {
        Guid CorrelationId { get; }
        ExperimentSetupData SetupData { get; }
    }

    public class ExperimentSetupSaveCommand : IExperimentSetupSaveCommand
    {
        public Guid CorrelationId { get; set; }
        public ExperimentSetupData SetupData { get; set; }
    }

    public interface IExperimentSetupQueryCommand
    {
        Guid CorrelationId { get; }
        /// <summary>
        /// The query command carries an ExperimentSetupData of its own, which the receiver can use
        /// to say which setup it wants.
        /// </summary>
        ExperimentSetupData SetupData { get; }
    }

    public class ExperimentSetupQueryCommand : IExperimentSetupQueryCommand
    {
        public Guid CorrelationId { get; set; }
        public ExperimentSetupData SetupData { get; set; }
    }

    public interface IExperimentSetupSaveReturnEvent
    {
    }

    public class ExperimentSetupSaveReturnEvent : IExperimentSetupSaveReturnEvent
    {
        public bool IsSaved { get; set; }
        public Guid CorrelationId { get; set; }
    }

    public interface IExperimentSetupQueryReturnEvent
    {
    }

    public class ExperimentSetupQueryReturnEvent : IExperimentSetupQueryReturnEvent
    {
        public Guid CorrelationId { get; set; }
        /// <summary>
        /// The query reply has no success flag, so a receiver has only SetupData, which may be
        /// null, to judge the outcome.
        /// </summary>
        public ExperimentSetupData SetupData { get; set; }
    }
}
