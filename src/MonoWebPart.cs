#if MONO
extern alias SysWeb;
using System.Reflection;
using System.Reflection.Emit;

namespace System.Web.UI.WebControls.WebParts
{
    /// <summary>
    /// Mono build only: stands between the part and Mono's WebPart (the part names this type) to
    /// mend four gaps of Mono's System.Web that the part's real host doesn't have:
    /// WebPart.Direction throws NotImplementedException, which every Panel render reads;
    /// Part.Controls returns a second, private collection, so children added by
    /// CreateChildControls are never rendered and get no events; WebPart has no virtual
    /// CreateEditorParts for the part to override; and SetPersonalizationDirty throws
    /// NotImplementedException (Mono has no personalization), so it goes to the page's manager.
    /// </summary>
    public class WebPart : SysWeb::System.Web.UI.WebControls.WebParts.WebPart
    {
        static readonly Func<Control, ControlCollection> controlControls = ControlControls();

        public override ContentDirection Direction
        {
            get { return ContentDirection.NotSet; }
            set { }
        }

        public override ControlCollection Controls
        {
            get { return controlControls(this); }
        }

        public virtual EditorPartCollection CreateEditorParts()
        {
            return new EditorPartCollection();
        }

        protected new void SetPersonalizationDirty()
        {
            WebPartManager.GetCurrentWebPartManager(Page).SetPersonalizationDirty(this);
        }

        /// <summary>Control.Controls called non-virtually: the collection Control renders and walks.</summary>
        static Func<Control, ControlCollection> ControlControls()
        {
            MethodInfo getter = typeof(Control).GetProperty("Controls").GetGetMethod();
            DynamicMethod method = new DynamicMethod("ControlControls", typeof(ControlCollection), new[] { typeof(Control) }, typeof(WebPart), true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, getter);
            il.Emit(OpCodes.Ret);
            return (Func<Control, ControlCollection>)method.CreateDelegate(typeof(Func<Control, ControlCollection>));
        }
    }
}
#endif
