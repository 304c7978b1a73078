/*
 * Registers the caller's settings and application-info types against the abstractions the feedback
 * classes depend on, so Autofac can build FeedbackService and its client chain.
 */
using Autofac;
using LANRAVAN.Infrastructure.Settings;
using LANRAVAN.Logging.Feedback;

namespace LANRAVAN.Logging
{
    public class LoggingModule<TUserSettings, TAppSettings, TAppInfo> : Module
        where TUserSettings : IUserSettings
        where TAppSettings : IAppSettings
        where TAppInfo : ApplicationInfo
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
           
            builder.RegisterType<TUserSettings>().As<IUserSettings>();
            builder.RegisterType<TAppSettings>().As<IAppSettings>();
            builder.RegisterType<TAppInfo>().As<ApplicationInfo>();
            // Default lifetime is per dependency, so each resolve builds a new FeedbackClient with
            // its own queue and worker.
            builder.RegisterType<FeedbackServiceClient>().AsSelf();
            builder.RegisterType<FeedbackClient>().AsSelf();
            builder.RegisterType<FeedbackService>().AsSelf();
        }
    }
}
