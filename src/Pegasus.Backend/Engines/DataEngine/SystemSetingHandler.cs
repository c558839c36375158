/*
 * Handles save and query commands for named system settings stored in a repository. A save inserts
 * or updates the setting with the given key, and a query returns the name and value of every
 * stored setting. Each handler answers with a return event carrying the command's correlation ID
 * and a success flag. On any exception it publishes a failed event and then logs the error, so a
 * caller always gets a reply unless publishing itself fails.
 */
using System;
using System.Linq;
using Pegasus.Common.MessagingInterfaces;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Backend.Core.Repositories;
using Microsoft.Extensions.Logging;
using Pegasus.Common.Utilities;
using System.Collections.Generic;

namespace Pegasus.Backend.Engines.DataEngine
{
	public class SystemSetingHandler : IHandle<ISystemSettingSaveCommand>, IHandle<ISystemSettingQueryCommand>
	{
		private readonly IPublishEndpoint _publishEndpoint;
		private readonly IRepository<Setting> _systemSettingRepository;
		private readonly ILogger _logger;

		/// <summary>
		/// The logger comes from CommonLogger rather than from the constructor, so only the
		/// publisher and repository are injected.
		/// </summary>
		public SystemSetingHandler(IPublishEndpoint publisher, IRepository<Setting> systemSettingRepository)
		{
			_publishEndpoint = publisher;
			_systemSettingRepository = systemSettingRepository;
			_logger = CommonLogger.GetCurrent<SystemSetingHandler>();
		}

		public async System.Threading.Tasks.Task Handle(ISystemSettingSaveCommand message)
		{
			try
			{
				// With null setting data nothing is stored, but a success event is still
				// published.
				if (message.SettingData != null)
				{
					// The setting is looked up by name, and if several rows share a name only the
					// first is updated.
					var systemSettingDao = _systemSettingRepository.FindBy(i => i.Name == message.SettingData.Key).FirstOrDefault();
					if (systemSettingDao == null)
					{
						systemSettingDao = new Setting()
						{
							Name = message.SettingData.Key,
							Value = message.SettingData.Value
						};
					}
					else
					{
						systemSettingDao.Value = message.SettingData.Value;
					}
					// The blob dictionary is replaced for both new and existing settings, even
					// when the incoming one is null.
					systemSettingDao.BlobDictionary = message.SettingData.BlobDictionary;
					// AddOrUpdate covers both the new and the existing case, so no separate insert
					// path is needed.
					_systemSettingRepository.AddOrUpdate(systemSettingDao);
				}
				await _publishEndpoint.Publish<ISystemSettingSaveReturnEvent>(
				 new SystemSetingSaveReturnEvent
				 {
					 IsSucceeded = true,
					 CorrelationId = message.CorrelationId
				 });
			}
			catch (Exception e)
			{
				// The failure event is published before logging, so if this publish throws, the
				// error is not logged.
				await _publishEndpoint.Publish<ISystemSettingSaveReturnEvent>(
				new SystemSetingSaveReturnEvent { IsSucceeded = false,
				 CorrelationId = message.CorrelationId });
				_logger.LogError(e, $"[SystemSettingSave] Handle ISystemSettingSaveCommand with correlation ID {message.CorrelationId} failed.");
			}
		}

		public async System.Threading.Tasks.Task Handle(ISystemSettingQueryCommand message)
		{
			try
			{
				_logger.LogDebug("[ExperimentSetupQuery] start to handle IExperimentSetupQueryCommand");
				List<SystemSettingData> settingDataList = new List<SystemSettingData>();
				foreach (Setting item in _systemSettingRepository.GetAll())
				{
					// Only name and value are returned, and the stored blob dictionaries are not
					// included.
					settingDataList.Add(new SystemSettingData
					{
						Key = item.Name,
						Value = item.Value
					});
				}
				await _publishEndpoint.Publish<ISystemSettingQueryReturnEvent>(
				 new SystemSetingQueryReturnEvent
				 {
					 CorrelationId = message.CorrelationId,
					 IsSucceeded = true,
					 SettingDataList = settingDataList
				 });
			}
			catch (Exception e)
			{
				// On failure the event carries no setting list, only the flag and correlation ID.
				await _publishEndpoint.Publish<ISystemSettingQueryReturnEvent>(
				new SystemSetingQueryReturnEvent
				{
					IsSucceeded = false,
					CorrelationId = message.CorrelationId
				});
				_logger.LogError(e, $"[SystemSettingQuery] Handle ISystemSettingQueryCommand with correlation ID {message.CorrelationId} failed.");
			}
		}
	}
}
