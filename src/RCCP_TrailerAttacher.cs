using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{

    /// <summary>
    /// Hitching collider between our truck and trailers.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/Other Addons/RCCP Trailer Attacher")]
    [DisallowMultipleComponent]
    public class RCCP_TrailerAttacher : RCCP_Component
    {

        private RCCP_TrailerController _trailer;
        private BoxCollider trigger;

        [Tooltip("The trailer that is hitched through this attacher. The code sets this field when a trailer hitches. Keep this field empty.")]
        public RCCP_TrailerController attachedTrailer;

        /// <summary>
        /// The RCCP_TrailerController which this attacher belongs.
        /// </summary>
        public RCCP_TrailerController Trailer
        {
            // Looked up lazily, including inactive parents, and cached once found.
            get
            {
                if (_trailer == null)
                    _trailer = GetComponentInParent<RCCP_TrailerController>(true);

                return _trailer;
            }
        }

        public override void OnDisable()
        {

            // Releases the trailer whenever this attacher is disabled or destroyed, so it does not
            // stay linked to the vehicle.
            if (attachedTrailer)
            {
                attachedTrailer.DetachTrailer();
                attachedTrailer = null;
            }

            base.OnDisable();

        }

        /// <summary>
        /// Reacts only to colliders carrying their own attacher with a trailer controller above it.
        /// </summary>
        private void OnTriggerEnter(Collider col)
        {

            //  Do we have any objects which has an attacher and its own RCCP_TrailerController on the OnTriggerEnter zone?
            if (!col.gameObject.TryGetComponent(out RCCP_TrailerAttacher foundTrailer))
                return;

            //  Make sure that trailer controller isn't null.
            if (!foundTrailer.Trailer)
                return;

            //  Assigning our attached trailer as detected trailer.
            attachedTrailer = foundTrailer.Trailer;

            //  If we have any car controller attached to this attacher, call attach trailer on the detected trailer.
            if (CarController)
                foundTrailer.Trailer.AttachTrailer(CarController);

        }

        private void Reset()
        {

            // Default ray casts skip the Ignore Raycast layer, so they do not hit this trigger.
            gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");

            if (!TryGetComponent(out trigger))
                trigger = gameObject.AddComponent<BoxCollider>();

            //  Creating our box collider as trigger.
            trigger.isTrigger = true;
            // Reset runs when the component is added or reset in the editor, so these sizes are
            // only defaults.
            trigger.size = new Vector3(1f, .5f, .1f);

            //  If it's being directly parented to the car controller, change the defaults box collider sizes.
            if (GetComponentInParent<RCCP_CarController>(true))
                trigger.size = new Vector3(.2f, .75f, .1f);

        }

        private void OnDrawGizmos()
        {

            //  Gizmos.
            if (TryGetComponent(out BoxCollider _collider) && _collider.isTrigger)
            {
                // Drawing in the collider's local space makes the box follow its rotation and
                // scale.
                Gizmos.matrix = _collider.transform.localToWorldMatrix;
                Gizmos.color = Color.green;
                Gizmos.DrawWireCube(_collider.center, _collider.size);
            }

        }

    }

}
