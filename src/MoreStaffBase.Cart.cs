namespace Lorrato.RepoMoreStaffs
{
    public abstract partial class MoreStaffBase
    {
        /// <summary>
        /// True while the staff lies in a cart, as the grab object's impact detector reports.
        /// </summary>
        public bool InCart
        {
            get
            {
                PhysGrabObjectImpactDetector detector = physGrabObject != null ? NativeAccess.PhysImpactDetector(physGrabObject) : null;
                return detector != null && detector.inCart;
            }
        }
    }
}
