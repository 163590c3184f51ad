/*
 * Runs a configured action list once for each entity of a named list that matches equality
 * filters, and gives each run its own forked context. Execute resolves the list and filters it.
 * CreateIterationContext then exposes each entity's fields as "Entity:Field" tokens, and the loop
 * adds zero-based index tokens. After a successful run, ContextBehavior decides which tokens flow
 * back to the caller. Errors go to OnError and either stop the loop or are logged. The first
 * non-null result from any iteration ends the loop and is returned; otherwise the result is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SelteRo.Common.Actions.Entities;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using PlantAnApp.Lib.Orm.Criteria;

namespace SelteRo.Common.Actions.Entities
{
	public class ExecuteActionsOnEntityList : IActionImpl
	{
		[ActionParameter(Scope = eActionParameterScope.Initialization, ApplyTokens = true)]
		public string EntityName { get; set; }

		[ActionParameter(Scope = eActionParameterScope.Initialization, ApplyTokens = false)]
		public IDictionary<string, string> Filters { get; set; }

		[ActionParameter(Scope = eActionParameterScope.Initialization, ApplyTokens = false)]
		public ActionEvent ActionList { get; set; }

		[ActionParameter(Scope = eActionParameterScope.Initialization, ApplyTokens = false)]
		public bool ContinueOnError { get; set; }

		[ActionParameter(Scope = eActionParameterScope.Initialization, ApplyTokens = false)]
		public ActionEvent OnError { get; set; }


		[ActionParameter]
	    public eContextTokensBehavior ContextBehavior { get; set; }

        public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings) { }

		public IActionResult Execute(ActionContext context)
		{
			// An empty EntityName falls back to the context's default entity, and the property
			// itself is overwritten with that value.
			if (string.IsNullOrEmpty(EntityName))
			{
				EntityName = context.DefaultEntity;
			}

			if (string.IsNullOrEmpty(EntityName))
			{
				throw new InternalException("Entity Name property was empty. Please check the action configuration again.", "We encountered a problem. If this persists please contact the administrator.");
			}

			if (!context.Entities.ContainsKey(EntityName))
			{
				throw new InternalException("No entity with this Entity Name: " + EntityName, "We encountered a problem. If this persists please contact the administrator.");
			}

			var filtersToApply = new And();
			// Each filter becomes an equality test on its key against the token-expanded value,
			// and all of them are combined with And; for example {"Status": "Open"} keeps only
			// entities whose Status equals Open.
			filtersToApply.Restrictions.AddRange(Filters.Select(f =>
			{
				return (ICriteria)new Eq(f.Key, context.ApplyAllTokens(f.Value));
			}));
			// ToList fixes the matching entities once, so the loop and the IndexOf used in logging
			// work on this snapshot.
			var entityList = context.Entities[EntityName].Filter(filtersToApply).ToList();

			// The index starts at -1 and is incremented first, so the first entity gets 0, and
			// both index tokens always carry the same value.
			int entityIndex = -1;
			string entityIndexToken = EntityName + ":$EntityIndex";
			string indexToken = EntityName + ":$Index";
			foreach (var entity in entityList)
			{
				entityIndex++;
				var iterationContext = CreateIterationContext(context, entity);
				iterationContext[entityIndexToken] = entityIndex;
				iterationContext[indexToken] = entityIndex;

				IActionResult actionResult = null;
				try
				{
					actionResult = ActionList.Execute(iterationContext);
					// An ErrorMessage is detected whether it comes back directly or wrapped in an
					// adapter.
					var executionError = (actionResult as IUnwrapableActionAdapter)?.Unwrap<ErrorMessage>(false) ?? actionResult as ErrorMessage;

					if (executionError != null)
					{
						// Errors not marked ReturnCurrentError are thrown so the catch below
						// routes them through OnError and ContinueOnError; marked ones end the
						// whole loop with that message.
						if (!executionError.ReturnCurrentError)
						{
							throw new Exception(executionError.Error);
						}

						return executionError;
					}

					switch (ContextBehavior)
					{
						case eContextTokensBehavior.UpdateAllTokens:
							// Iteration context data stores contains the actual entity and might contain modified tokens
							foreach (var tokenKey in iterationContext.DataStore.Keys)
							{
								// Do not push entity specific tokens (e.g. [ENTITY:$Index]) to parent DataStore
								if (tokenKey.Equals(entityIndexToken, StringComparison.InvariantCultureIgnoreCase) ||
									tokenKey.Equals(indexToken, StringComparison.InvariantCultureIgnoreCase))
								{
									continue;
								}

								context[tokenKey] = iterationContext[tokenKey];
							}

							// Update Users
							foreach (int user in iterationContext.Users)
							{
								context.Users.Add(user);
							}

							// Each iteration overwrites the caller's User, so after several
							// iterations the last one's User remains.
							context.User = iterationContext.User;
							break;
						case eContextTokensBehavior.UpdateInitialContextTokens:
							// Only keys already in the caller's context are refreshed, and new
							// iteration tokens are dropped; the keys are listed first because the
							// loop writes back into that same context.
							foreach (var tokenKey in context.DataStore.Keys.ToList())
							{
								if (iterationContext.DataStore.TryGetValue(tokenKey, out var tokenValue))
								{
									context[tokenKey] = tokenValue;
								}
							}

							break;
						case eContextTokensBehavior.NoPreserve:
						default:
							break;
					}

				}
				catch (Exception ce)
				{
					// Execute the ActionsGroup OnException
					iterationContext.CurrentException = ce;

					actionResult = OnError?.Execute(iterationContext);

					if (!ContinueOnError)
					{
						if (actionResult != null)
						{
							return actionResult;
						}

						// With no OnError result and ContinueOnError off, the original exception
						// propagates and stops the loop.
						throw;
					}

					// When continuing, the failure is logged with the entity's position in the
					// list, and the result is cleared so this entity does not end the loop.
					DotNetNuke.Services.Exceptions.Exceptions.LogException(new Exception($"Failed to execute actions on entity {entityList.IndexOf(entity)}", ce));
					actionResult = null;
				}
				finally
				{
					// This runs on every path, including the early returns, so index tokens never
					// stay in the forked context.
					iterationContext.DataStore.Remove(entityIndexToken);
					iterationContext.DataStore.Remove(indexToken);
				}

				iterationContext.CurrentEntity = null;
				iterationContext.CurrentEntityListName = null;
				if (actionResult != null)
				{
					return actionResult;
				}
			}

			return null;
		}

		/// <summary>
		/// Fields are written before SpecialFields, so a special field with the same key overwrites
		/// a normal one.
		/// </summary>
		private ActionContext CreateIterationContext(ActionContext context, ContextEntity entity)
		{
			var iterationContext = context.Fork();
			iterationContext.CurrentEntity = entity;
			iterationContext.CurrentEntityListName = EntityName;

			foreach (var field in entity.Fields)
			{
				var fieldKeyName = EntityName + ":" + field.Key;
				// TrimEnd drops the colon when the key is empty: with EntityName "Orders", key ""
				// gives "Orders" and key "Total" gives "Orders:Total".
				fieldKeyName = fieldKeyName.TrimEnd(':');
				iterationContext.DataStore[fieldKeyName] = field.Value;
			}

			foreach (var field in entity.SpecialFields)
			{
				var fieldKeyName = EntityName + ":" + field.Key;
				fieldKeyName = fieldKeyName.TrimEnd(':');
				iterationContext.DataStore[fieldKeyName] = field.Value;
			}


			return iterationContext;
		}
	}
}
