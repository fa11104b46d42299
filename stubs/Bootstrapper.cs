// Stand-in for the application's bootstrapper: a Unity container holding the host services, the common service locator
// over it, and the singleton through which the plug-in reaches the services.
using System;
using System.Collections.Generic;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonExecutionService;
using CalroVex.MercuryCommonHistoryService;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonSchedulingService;
using CalroVex.MercuryCommonSignalsService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonUnitsService;
using CommonServiceLocator;
using Unity;

namespace CalroVex.AppCommonBootstrapper
{
    // The services live in the Unity container of the Prism bootstrapper; the test service works for the instrument
    // given here (the host's instrument of this plug-in's type).
    public class Bootstrapper : Prism.Unity.UnityBootstrapper
    {
        private readonly IMercuryInstrument _instrument;

        public Bootstrapper(IMercuryInstrument instrument)
        {
            _instrument = instrument;
        }

        public IExecutionService ExecutionService => Container.Resolve<IExecutionService>();
        public ITestService TestService => Container.Resolve<ITestService>();
        public ICalibrationService CalibrationService => Container.Resolve<ICalibrationService>();
        public ISignalsService SignalsService => Container.Resolve<ISignalsService>();
        public IUnitsService UnitsService => Container.Resolve<IUnitsService>();
        public INotificationService NotificationService => Container.Resolve<INotificationService>();
        public IApplicationService ApplicationService => Container.Resolve<IApplicationService>();
        public IHistoryService HistoryService => Container.Resolve<IHistoryService>();
        public ISchedulingService SchedulingService => Container.Resolve<ISchedulingService>();

        // Builds the container, points the service locator at it and makes this the application's bootstrapper.
        public override void Run()
        {
            base.Run();
            var locator = new UnityServiceLocator(Container);
            ServiceLocator.SetLocatorProvider(() => locator);
            CalroVex.AppCommonContainer.BootstrapperSingleton.TheBootstrapper = this;
        }

        protected override void ConfigureContainer()
        {
            base.ConfigureContainer();
            var notification = new NotificationService();
            var calibration = new CalibrationService();
            var test = new TestService(_instrument, notification) { CalibrationService = calibration };
            Container.RegisterInstance<INotificationService>(notification);
            Container.RegisterInstance<ICalibrationService>(calibration);
            Container.RegisterInstance<ITestService>(test);
            Container.RegisterInstance<IExecutionService>(new CalroVex.MercuryCommonExecutionService.ExecutionService(test));
            Container.RegisterInstance<ISignalsService>(new SignalsService());
            Container.RegisterInstance<IUnitsService>(new UnitsService());
            Container.RegisterInstance<IApplicationService>(new ApplicationService());
            Container.RegisterInstance<IHistoryService>(new CalroVex.MercuryCommonHistoryService.HistoryService());
            Container.RegisterInstance<ISchedulingService>(new SchedulingService());
        }
    }

    public class UnityServiceLocator : ServiceLocatorImplBase
    {
        private readonly IUnityContainer _container;

        public UnityServiceLocator(IUnityContainer container)
        {
            _container = container;
        }

        protected override object DoGetInstance(Type serviceType, string key) => _container.Resolve(serviceType, key);

        protected override IEnumerable<object> DoGetAllInstances(Type serviceType) => _container.ResolveAll(serviceType);
    }
}

namespace CalroVex.AppCommonContainer
{
    public static class BootstrapperSingleton
    {
        public static CalroVex.AppCommonBootstrapper.Bootstrapper TheBootstrapper { get; set; }
    }
}
