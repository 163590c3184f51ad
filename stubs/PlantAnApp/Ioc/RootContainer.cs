// Stand-in for the application framework's IoC container (PlantAnApp): one instance of each
// service, created on first use from the table of implementations below.
using System;
using System.Collections.Generic;
using PlantAnApp.Connectors.Services;
using PlantAnApp.Lib.Helpers.Caching.Services;
using PlantAnApp.Lib.Helpers.Json;
using PlantAnApp.Lib.Orm.Db.Services;
using PlantAnApp.Tokens.Services;
using SelteRo.Common2.Services.Asp;
using SelteRo.Common2.Services.Dnn;
using SelteRo.Common2.Services.PlantAnApp;
using SelteRo.Common2.Services.Security.Cryptography;
using SelteRo.Common2.Services.Threading;

namespace PlantAnApp.Ioc
{
    public interface IServiceResolver
    {
        T Resolve<T>(bool required = true);

        object Resolve(Type serviceType, bool required = true);
    }

    public static class RootContainer
    {
        /// <summary>
        /// Which class serves each service interface.
        /// </summary>
        public static readonly IDictionary<Type, Type> Implementations = new Dictionary<Type, Type>
        {
            [typeof(IJsonService)] = typeof(JsonService),
            [typeof(IDbConnectionResolver)] = typeof(DbConnectionResolver),
            [typeof(ITokenService)] = typeof(TokenService),
            [typeof(IFileService)] = typeof(FileService),
            [typeof(IHostService)] = typeof(HostService),
            [typeof(IHttpContextService)] = typeof(HttpContextService),
            [typeof(IHttpServiceFactory)] = typeof(HttpServiceFactory),
            [typeof(IUserService)] = typeof(UserService),
            [typeof(IRoleService)] = typeof(RoleService),
            [typeof(IPortalService)] = typeof(PortalService),
            [typeof(IEventLogService)] = typeof(EventLogService),
            [typeof(IDnnListService)] = typeof(DnnListService),
            [typeof(IConnectorStoreService)] = typeof(ConnectorStoreService),
            [typeof(IMailService)] = typeof(MailService),
            [typeof(IPlantAnAppIntegration)] = typeof(PlantAnAppIntegration),
            [typeof(ICacheService)] = typeof(CacheService),
            [typeof(IFolderService)] = typeof(FolderService),
            [typeof(IHttpService)] = typeof(HttpService),
            [typeof(SelteRo.Common2.Services.Tokenization.ITokenService)] = typeof(SelteRo.Common2.Services.Tokenization.TokenService),
            [typeof(ILocalizationService)] = typeof(LocalizationService),
            [typeof(IGlobalsService)] = typeof(GlobalsService),
            [typeof(ITabService)] = typeof(TabService),
            [typeof(INavigationService)] = typeof(NavigationService),
            [typeof(IModuleServicesFrameworkFactory)] = typeof(ModuleServicesFrameworkFactory),
            [typeof(ICryptoService)] = typeof(CryptoService),
        };

        private static readonly ServiceResolver DefaultResolver = new ServiceResolver();

        public static Func<IServiceResolver> ServiceResolver { get; set; } = () => DefaultResolver;
    }

    public class ServiceResolver : IServiceResolver
    {
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public T Resolve<T>(bool required = true)
        {
            return (T)Resolve(typeof(T), required);
        }

        public object Resolve(Type serviceType, bool required = true)
        {
            lock (instances)
            {
                if (instances.TryGetValue(serviceType, out var instance))
                {
                    return instance;
                }

                if (!RootContainer.Implementations.TryGetValue(serviceType, out var implementation))
                {
                    if (required)
                    {
                        throw new InvalidOperationException("No service is registered for " + serviceType.FullName);
                    }

                    return null;
                }

                instance = Activator.CreateInstance(implementation, true);
                instances[serviceType] = instance;
                return instance;
            }
        }
    }
}
