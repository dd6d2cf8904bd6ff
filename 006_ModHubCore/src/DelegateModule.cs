/*
 * Wraps three optional callbacks as a module. Enable and disable run through the base class hooks,
 * and update is called directly. Null callbacks are replaced with no-op lambdas, so no call ever
 * lands on a null delegate.
 */
using System;

namespace ModHub.Core
{
    /// <summary>
    /// Helper module for external mods to register quickly without writing a full class.
    /// </summary>
    public sealed class DelegateModule : ModuleBase
    {
        private readonly Action _onEnable;
        private readonly Action _onDisable;
        private readonly Action _onUpdate;

        public DelegateModule(string id, string name, Action onEnable, Action onDisable, Action onUpdate)
            : base(id, name)
        {
            _onEnable = onEnable ?? (() => { });
            _onDisable = onDisable ?? (() => { });
            _onUpdate = onUpdate ?? (() => { });
        }

        protected override void OnEnable() => _onEnable();
        protected override void OnDisable() => _onDisable();
        public override void OnUpdate() => _onUpdate();
    }
}
