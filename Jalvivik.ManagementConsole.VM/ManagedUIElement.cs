/*
 * A bindable UI element that carries visibility, read-only and authorization-required flags set
 * from the shared UI policy table. ApplyUIPolicies first applies the entry for the element's own
 * name when one is given. It then walks each public property of the runtime type and applies a
 * policy to every property value that is itself a ManagedUIElement, keyed as
 * TypeName.PropertyName. For example, a property Save on a class SettingsVM is looked up as
 * "SettingsVM.Save". Nothing happens when no policy table is loaded.
 */
using Jalvivik.ManagementConsole.VM.Controls;
using Jalvivik.ObjectModule;
using static Jalvivik.ObjectModule.CloudEvents.Events;
using static Jalvivik.ObjectModule.Protocol.ControlCenter;
using System.Reflection;
using Jalvivik.ObjectModule.UIPolicy;

namespace Jalvivik.ManagementConsole.VM
{
    public class ManagedUIElement : NotifyPropertyChangedImp
    {
        private bool _isVisible = true;
        public bool IsVisible { get => _isVisible; set => SetValue(ref _isVisible, value); }
        private bool _isReadOnly = false;
        public bool IsReadOnly { get => _isReadOnly; set => SetValue(ref _isReadOnly, value); }

        private bool _isAuthorizationRequired;
        public bool IsAuthorizationRequired { get => _isAuthorizationRequired; set => SetValue(ref _isAuthorizationRequired, value); }

        public void ApplyUIPolicies(string selfName = null)
        {
            var policies = InteractivityVM.Instance.UIPolicies;
            if (policies == null)
                return;

            if (selfName != null)
                this.ApplyPolicies(policies, selfName);

            var type = GetType();
            foreach (var prop in type.GetProperties())
            {
                // Properties named Parent or VM are skipped, so elements reached through them get
                // no policy here.
                if (prop.Name == "Parent" || prop.Name == "VM")
                    continue;

                // An exception from reading a property, for example an indexer read without an
                // index, is swallowed and that property is skipped.
                try
                {
                    ManagedUIElement uie = prop.GetValue(this) as ManagedUIElement;
                    if (uie == null)
                        continue;
                    // Only direct child elements are handled; their own child properties are not
                    // visited.
                    uie.ApplyPolicies(policies, type.Name + "." + prop.Name);
                }
                catch { }
            }
        }

        private void ApplyPolicies(UIElementPolicy policies, string name)
        {
            var visType = policies.Get(name);
            // Example: a policy of NotVisible together with ReadOnly gives IsVisible false,
            // IsReadOnly true and IsAuthorizationRequired false.
            IsVisible = !visType.HasFlag(VisibilityType.NotVisible);
            IsReadOnly = visType.HasFlag(VisibilityType.ReadOnly);
            IsAuthorizationRequired = visType.HasFlag(VisibilityType.AuthorizationRequired);
        }
    }
}
