/*
 * Groups four functional-testing view models, each received through the constructor and exposed as
 * a read-only property, under one dev-tool view model that passes a 1024 by 768 DialogSize to its
 * base and overrides ShowAsDialog to false and CanMaximize to true.
 */
using MITEVEX.ViewModels.ViewModels.DevTools;

using MITEVEX.Core.ViewModels.Services.Dialogs;

using ReactiveUI;

namespace BriveZa.DevTools.ViewModels.FunctionalTesting
{
    using ReactiveUI = global::ReactiveUI;

    [DevToolName("Functional Testing")]
    public class DevToolsFunctionalTestingMainViewModel : DevToolViewModelBase
    {
        /// <summary>
        /// The four children are stored exactly as passed, with no null checks, so whatever builds
        /// this object decides their lifetime and whether they are shared.
        /// </summary>
        public DevToolsFunctionalTestingMainViewModel(FunctionalBobTestingViewModel bobs, FunctionalSWExchangeCheapTestingViewModel swExchangeCheap, FunctionalSWExchangeWithCostsTestingViewModel swExchangeCostsMoney, FunctionalAlgosTestingViewModel algos) : base(new DialogSize(1024, 768))
        {
            this.Bobs = bobs;
            this.SWExchangeCheap = swExchangeCheap;
            this.SWExchangeCostsMoney = swExchangeCostsMoney;
            this.Algos = algos;
        }

        public override bool ShowAsDialog => false;
        public override bool CanMaximize => true;

        public FunctionalBobTestingViewModel Bobs { get; }

        public FunctionalSWExchangeCheapTestingViewModel SWExchangeCheap { get; }

        public FunctionalSWExchangeWithCostsTestingViewModel SWExchangeCostsMoney { get; }

        public FunctionalAlgosTestingViewModel Algos { get; }
    }
}
