/*
 * Replicates an object's position, rotation and, in the rigidbody modes, velocity and spin between
 * a sending copy and remote copies. On the sending side OnSerialize writes the selected state into
 * a DataObject under fixed keys, optionally truncating angles to shorts. On the receiving side
 * OnDeserialize reads the same layout, stores target values, snaps when the gap is too large, and
 * stamps the sync time. FixedUpdate then moves remote copies toward those targets each physics
 * step, while the authority only records its own position. The packet does not describe its own
 * layout, so both ends must agree on transformSyncMode, syncRotationAxis, rotationSyncCompression
 * and syncSpin.
 */
using System.Linq;
using Cocoon;
using Cocoon.Data;
using LadyBug.Operations;
using UnityEngine;

namespace TOAST.RealTime
{
	/// <summary>
	/// Sends position, velocity, rotation and spin from the authority and moves remote copies
	/// toward the last received state.
	/// </summary>
	[AddComponentMenu("TOAST/Network Transform")]
    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkTransform : NetworkBehaviour
    {
        /// <summary>
        /// Selects which component's state is written and read, and which per-step interpolation
        /// FixedUpdate runs on remote copies.
        /// </summary>
        public enum TransformSyncMode
        {
            SyncNone,
            /// <summary>
            /// Writes position and rotation only, and the receiver applies them to the transform as
            /// soon as they arrive, with no interpolation.
            /// </summary>
            SyncTransform,
            SyncRigidbody2D,
            SyncRigidbody3D,
            SyncCharacterController
        };

        /// <summary>
        /// Returns the Rigidbody cached in Awake, or null when the object has none.
        /// </summary>
        public Rigidbody rigidbody3D
        {
            get { return m_RigidBody3D; }
        }

        public Rigidbody2D rigidbody2D
        {
            get { return m_RigidBody2D; }
        }

        /// <summary>
        /// Decides which Euler components of rotation and spin go into each packet, so sender and
        /// receiver must hold the same value.
        /// </summary>
        public AxisSyncMode syncRotationAxis
		{
			get { return m_SyncRotationAxis; }
			set { m_SyncRotationAxis = value; }
		}
        
        public TransformSyncMode transformSyncMode
        {
			get { return m_TransformSyncMode; }
			set { m_TransformSyncMode = value; }
        }

        public bool syncSpin
		{
			get { return m_SyncSpin; }
			set { m_SyncSpin = value; }
		}

        public float movementTheshold
		{
			get { return m_MovementTheshold; }
			set { m_MovementTheshold = value; }
		}

        public float snapThreshold
		{
			get { return m_SnapThreshold; }
			set { m_SnapThreshold = value; }
		}

        /// <summary>
        /// Zero makes the receiver set rotation directly on arrival; any other value scales the
        /// per-step slerp factor in FixedUpdate.
        /// </summary>
        public float interpolateRotation
		{
			get { return m_InterpolateRotation; }
			set { m_InterpolateRotation = value; }
		}

        /// <summary>
        /// Zero makes the receiver set position directly on arrival; any other value scales the
        /// velocity or per-step offset used to close the gap.
        /// </summary>
        public float interpolateMovement
		{
			get { return m_InterpolateMovement; }
			set { m_InterpolateMovement = value; }
		}

        /// <summary>
        /// None sends angles as floats; Low and High both send them as truncated shorts.
        /// </summary>
        public CompressionSyncMode rotationSyncCompression
		{
			get { return m_RotationSyncCompression; }
			set { m_RotationSyncCompression = value; }
		}

        public CharacterController characterContoller
		{
			get { return m_CharacterController; }
		}

        /// <summary>
        /// Time.time at which the last packet was received, or zero before the first one.
        /// </summary>
        public float lastSyncTime
		{
			get { return m_LastClientSyncTime; }
		}

		/// <summary>
		/// Keys into the DataObject; sender and receiver must use the same key for each field.
		/// </summary>
		private const byte TransformPositionCodec = (byte)ParameterCode.Position;
		private const byte TransformVelocityCodec = (byte)ParameterCode.Velocity;
		private const byte TransformRotationCodec = (byte)ParameterCode.Rotation;
		private const byte TransformAngularVelocityCodec = (byte)ParameterCode.AngularVelocity;

		[SerializeField]
		private AxisSyncMode m_SyncRotationAxis = AxisSyncMode.AxisXYZ;
		[SerializeField]
		private float m_SnapThreshold = 5.0f;
		/// <summary>
		/// Seconds between sends; interpolation divides by it, so it must stay above zero.
		/// </summary>
		[SerializeField]
		private float m_SendInterval = 0.2f;

		private Rigidbody m_RigidBody3D;
		private Rigidbody2D m_RigidBody2D;
		private Vector3 m_PrevPosition;
		private Quaternion m_PrevRotation;
		[SerializeField]
		private TransformSyncMode m_TransformSyncMode;
		[SerializeField]
		private bool m_SyncSpin = false;
		[SerializeField]
		private float m_MovementTheshold = 0.001f;
		[SerializeField]
		private float m_InterpolateRotation = 1;
		[SerializeField]
		private float m_InterpolateMovement = 1;
		[SerializeField]
		private CompressionSyncMode m_RotationSyncCompression = CompressionSyncMode.None;

		/// <summary>
		/// The last received position. The rigidbody modes push it forward every fixed step, and on
		/// the authority FixedUpdate overwrites it with the object's own position.
		/// </summary>
		private Vector3 m_TargetSyncPosition;
		/// <summary>
		/// Received velocity, used when snapping and to extrapolate the target between packets.
		/// </summary>
		private Vector3 m_TargetSyncVelocity;
		/// <summary>
		/// Offset applied on each fixed step in CharacterController mode; zero means no movement is
		/// pending.
		/// </summary>
		private Vector3 m_FixedPosDiff;
		private Quaternion m_TargetSyncRotation3D;
		private Vector3 m_TargetSyncAngularVelocity3D;
		private float m_TargetSyncRotation2D;
		private float m_TargetSyncAngularVelocity2D;
		/// <summary>
		/// Compared with zero in FixedUpdate to tell whether any packet has arrived.
		/// </summary>
		private float m_LastClientSyncTime;
		private CharacterController m_CharacterController;

		/// <summary>
		/// Control with axis which should be included on sync or not 
		/// </summary>
		public enum AxisSyncMode
        {
            /// <summary>
            /// With None no rotation is written or read, and SerializeSpin3D writes nothing.
            /// </summary>
            None,
            AxisX,
            AxisY,
            AxisZ,
            AxisXY,
            AxisXZ,
            AxisYZ,
            AxisXYZ
		}

		public enum CompressionSyncMode
        {
            None,
            Low,
            High
		}

		/// <summary>
		/// Caches whichever physics components exist; any of them may be null. The deserialize
		/// methods return early when their component is missing.
		/// </summary>
		void Awake()
        {
            m_RigidBody3D = GetComponent<Rigidbody>();
            m_RigidBody2D = GetComponent<Rigidbody2D>();
            m_CharacterController = GetComponent<CharacterController>();
            m_PrevPosition = transform.position;
            m_PrevRotation = transform.rotation;
            // Keeps FixedUpdate idle until OnDeserialize stamps the first sync time.
            m_LastClientSyncTime = 0;
        }

        void FixedUpdate()
        {
            // Nothing runs until the first state has been received, because OnDeserialize is what
            // sets the sync time.
            if (!isNetworkActive || m_LastClientSyncTime == 0)
                return;

            // The authority only records its own position as the target and never interpolates.
            if (hasAuthority)
            {
                // SyncNone and SyncTransform leave the target untouched on the authority.
                switch (transformSyncMode)
                {
                    case TransformSyncMode.SyncRigidbody2D:
                        m_TargetSyncPosition = m_RigidBody2D.position;
                        break;
                    case TransformSyncMode.SyncRigidbody3D:
                        m_TargetSyncPosition = m_RigidBody3D.position;
                        break;
                    case TransformSyncMode.SyncCharacterController:
                        m_TargetSyncPosition = transform.position;
                        break;
                }
                return;
            }

            // SyncNone and SyncTransform do nothing per step on remote copies, because
            // SyncTransform applies received values directly in UnserializeModeTransform.
            switch (transformSyncMode)
            {
                case TransformSyncMode.SyncNone:
                    break;
                case TransformSyncMode.SyncTransform:
                    break;
                case TransformSyncMode.SyncRigidbody2D:
                    InterpolateTransformMode2D();
                    break;
                case TransformSyncMode.SyncRigidbody3D:
                    InterpolateTransformMode3D();
                    break;
                case TransformSyncMode.SyncCharacterController:
                    InterpolateTransformModeCharacterController();
                    break;
                default:
                    break;
            }
        }

		/// <summary>
		/// Turns toward the received rotation, applies one fixed step of the precomputed per-step
		/// offset, then, once a full send interval has passed without new data, moves by whatever
		/// distance remains so the copy ends on the target.
		/// </summary>
		private void InterpolateTransformModeCharacterController()
        {
            // When zero, UnserializeModeCharacterController has already set the rotation directly,
            // so no slerp is needed.
            if (interpolateRotation != 0)
            {
                // The factor of 10 makes rotation converge about ten times faster per second than
                // interpolateRotation alone.
                transform.rotation = Quaternion.Slerp(transform.rotation, m_TargetSyncRotation3D, Time.fixedDeltaTime * m_InterpolateRotation * 10);
            }

			// A zero offset means the copy has already reached the target, either by a snap or by
			// the catch-up move below, so nothing more moves until the next packet recomputes it.
			if (m_FixedPosDiff == Vector3.zero)
				return;

            if (m_InterpolateMovement != 0)
            {
				// Move is subject to collisions, so the copy may fall short of the offset; the
				// catch-up move below covers whatever remains.
				m_CharacterController.Move(m_FixedPosDiff * m_InterpolateMovement);
            }
			
            // With a 0.2 s interval this runs on the first step more than 0.2 s after the last
            // packet. It clears the offset and moves the full remaining gap, so the copy settles
            // on the target even if the per-step moves fell short.
            if (Time.time - m_LastClientSyncTime > GetNetworkSendInterval())
            {
                m_FixedPosDiff = Vector3.zero;
                var remaining = m_TargetSyncPosition - transform.position;
                m_CharacterController.Move(remaining);
            }
        }

        /// <summary>
        /// Movement is driven by setting velocity to the gap divided by the send interval, so the
        /// body would cover the gap in one interval. Example: 2 units apart with a 0.2 s interval
        /// and factor 1 gives a velocity of 10.
        /// </summary>
        private void InterpolateTransformMode2D()
        {
            if (m_InterpolateMovement != 0)
            {
                var vel = m_RigidBody2D.velocity;
                // Only x and y are used, so any z in the target is ignored for the 2D body.
                var modPosition = new Vector2(m_TargetSyncPosition.x - m_RigidBody2D.position.x,
                    m_TargetSyncPosition.y - m_RigidBody2D.position.y);
                modPosition = (modPosition * m_InterpolateMovement) / GetNetworkSendInterval();
                m_RigidBody2D.velocity = modPosition;
            }

            if (m_InterpolateRotation != 0)
            {
                var newRot = m_RigidBody2D.rotation;
                // Wraps the angle into 0 to 360, since % keeps the sign of a negative input; for
                // example -30 becomes 330.
                newRot %= 360;
                if (newRot < 0)
                {
                    newRot += 360;
                }
                // The slerp factor is the fixed step times the factor over the send interval. For
                // example 0.02 × 1 / 0.2 = 0.1, so each step closes a tenth of the remaining
                // angle, and only the z Euler angle of the result is applied.
                var slerperpolRot = Quaternion.Slerp(transform.rotation, Quaternion.Euler(0, 0, m_TargetSyncRotation2D),
                    Time.fixedDeltaTime * m_InterpolateRotation / GetNetworkSendInterval());
                m_RigidBody2D.rotation = slerperpolRot.eulerAngles.z;
            }
			
            // Extrapolates the target along the received velocity at one tenth of its rate, so the
            // target keeps drifting between packets.
            m_TargetSyncPosition += m_TargetSyncVelocity * Time.fixedDeltaTime * 0.1f;
        }

        /// <summary>
        /// Same velocity-based approach as 2D: the velocity closes the gap in one send interval,
        /// scaled by interpolateMovement.
        /// </summary>
        private void InterpolateTransformMode3D()
        {
            if (m_InterpolateMovement != 0)
            {
                var modPosition = ((m_TargetSyncPosition - m_RigidBody3D.position) * m_InterpolateMovement);
                modPosition /= GetNetworkSendInterval();
                m_RigidBody3D.velocity = modPosition;

				// Logs the target, the current position and the computed velocity on every step
				// for objects tagged Enemy.
				if (gameObject.tag == "Enemy")
				{
					Debug.Log(string.Format("r:{0} c:{1} v:{2}", m_TargetSyncPosition, m_RigidBody3D.position, modPosition));
				}
            }

            // Unlike the other modes, the factor here is just the fixed step times
            // interpolateRotation, with no division by the interval and no factor of ten. With
            // 0.02 and 1, each step closes 2% of the remaining angle.
            if (m_InterpolateRotation != 0)
            {
                // MoveRotation lets the physics engine carry the rotation change during the step.
                m_RigidBody3D.MoveRotation(Quaternion.Slerp(m_RigidBody3D.rotation, m_TargetSyncRotation3D, Time.fixedDeltaTime * m_InterpolateRotation));
            }

			// With a received velocity of 5 and a 0.02 s step, the target advances 0.01 units per
			// step.
			m_TargetSyncPosition += m_TargetSyncVelocity * Time.fixedDeltaTime * 0.1f;
        }
		
		public override byte GetNetworkChannel()
        {
            // Transform updates go out on channel 1.
            return 1;
        }

		public override float GetNetworkSendInterval()
        {
            return m_SendInterval;
        }
		
		public override QosType GetQoS()
        {
            // Unreliable delivery is acceptable because each packet carries the full state and
            // replaces the previous one.
            return QosType.Unreliable;
        }
		
		/// <summary>
		/// Chooses the writer from transformSyncMode; OnDeserialize must use the same mode to read
		/// the same keys and types.
		/// </summary>
		public override bool OnSerialize(DataObject data, bool initialState)
        {
            switch (transformSyncMode)
            {
                case TransformSyncMode.SyncNone:
                    // Returning false reports that there is nothing to send for this object.
                    return false;
                case TransformSyncMode.SyncTransform:
                    SerializeModeTransform(data);
                    break;
                case TransformSyncMode.SyncRigidbody2D:
                    SerializeMode2D(data);
                    break;
                case TransformSyncMode.SyncRigidbody3D:
                    SerializeMode3D(data);
                    break;
                case TransformSyncMode.SyncCharacterController:
                    SerializeModeCharacterController(data);
                    break;
            }

            return true;
        }

		private void SerializeModeTransform(DataObject data)
        {
            // SyncTransform sends no velocity, which matches UnserializeModeTransform reading only
            // position and rotation.
            data.SetFloats(TransformPositionCodec, transform.position.ToArray());
            
            if (m_SyncRotationAxis != AxisSyncMode.None)
            {
                SerializeRotation3D(data, transform.rotation, syncRotationAxis);
            }

            m_PrevPosition = transform.position;
            m_PrevRotation = transform.rotation;
        }
        
		private void SerializeMode2D(DataObject data)
        {
            // The 2D position and velocity are Vector2 values, so each is written as two floats,
            // which the receiver reads back with ToVector2.
            data.SetFloats(TransformPositionCodec, m_RigidBody2D.position.ToArray());
            data.SetFloats(TransformVelocityCodec, m_RigidBody2D.velocity.ToArray());
            
            // In 2D any axis mode other than None writes only the single z angle, which
            // UnserializeRotation2D reads back through ReadAngle.
            if (syncRotationAxis != AxisSyncMode.None)
            {
                var newRot = m_RigidBody2D.rotation;
                // Wrapping makes the angle non-negative before WriteAngle, which may truncate it
                // to a short.
                newRot %= 360;
                if (newRot < 0)
                {
                    newRot += 360;
                }
                WriteAngle(data, newRot);
            }

            if (m_SyncSpin)
            {
                // 2D spin is a single float and is written whatever axis mode is set.
                data.SetFloat(TransformAngularVelocityCodec, m_RigidBody2D.angularVelocity);
            }

            m_PrevPosition = m_RigidBody2D.position;
            m_PrevRotation = transform.rotation;
        }
        
		private void SerializeMode3D(DataObject data)
        {
            // Velocity is included so the receiver can copy it when snapping and extrapolate the
            // target between packets.
            data.SetFloats(TransformPositionCodec, m_RigidBody3D.position.ToArray());
            data.SetFloats(TransformVelocityCodec, m_RigidBody3D.velocity.ToArray());

			if (syncRotationAxis != AxisSyncMode.None)
            {
                SerializeRotation3D(data, m_RigidBody3D.rotation, syncRotationAxis);
            }
            
            if (m_SyncSpin)
            {
                // Spin follows the rotation axis mode, so with AxisSyncMode.None nothing is
                // written even when syncSpin is set.
                SerializeSpin3D(data, m_RigidBody3D.angularVelocity, syncRotationAxis);
            }

            m_PrevPosition = m_RigidBody3D.position;
            m_PrevRotation = transform.rotation;
        }
        
		private void SerializeModeCharacterController(DataObject data)
        {
            // No velocity is sent in this mode; the receiver derives per-step motion from the
            // position gap and the send interval.
            data.SetFloats(TransformPositionCodec, transform.position.ToArray());

            if (syncRotationAxis != AxisSyncMode.None)
            {
                SerializeRotation3D(data, transform.rotation, syncRotationAxis);
            }

            m_PrevPosition = transform.position;
            m_PrevRotation = transform.rotation;
        }

		/// <summary>
		/// Writes only the components chosen by the axis mode; the receiver must use the same mode
		/// to know how many values to expect and in what order.
		/// </summary>
		void SerializeSpin3D(DataObject data, Vector3 angularVelocity, AxisSyncMode mode)
        {
            // Single-axis modes write a scalar and the others write an array, and spin is never
            // compressed, unlike rotation.
            switch (mode)
            {
                case AxisSyncMode.AxisX:
                    data.SetFloat(TransformAngularVelocityCodec, angularVelocity.x);
                    break;
                case AxisSyncMode.AxisY:
                    data.SetFloat(TransformAngularVelocityCodec, angularVelocity.y);
                    break;
                case AxisSyncMode.AxisZ:
                    data.SetFloat(TransformAngularVelocityCodec, angularVelocity.z);
                    break;
                case AxisSyncMode.AxisXY:
                    var vXY = new float[] { angularVelocity.x, angularVelocity.y };
                    data.SetFloats(TransformAngularVelocityCodec, vXY);
                    break;
                case AxisSyncMode.AxisXZ:
                    var vXZ = new float[] { angularVelocity.x, angularVelocity.z };
                    data.SetFloats(TransformAngularVelocityCodec, vXZ);
                    break;
                case AxisSyncMode.AxisYZ:
                    var vYZ = new float[] { angularVelocity.y, angularVelocity.z };
                    data.SetFloats(TransformAngularVelocityCodec, vYZ);
                    break;
                case AxisSyncMode.AxisXYZ:
                    var vXYZ = new float[] { angularVelocity.x, angularVelocity.y, angularVelocity.z };
                    data.SetFloats(TransformAngularVelocityCodec, vXYZ);
                    break;
                default:
                    break;
            }
        }
        
		/// <summary>
		/// Euler angles from Unity fall in 0 to 360, so they fit a short after truncation.
		/// </summary>
		void SerializeRotation3D(DataObject data, Quaternion rotation, AxisSyncMode mode)
        {
            // The None case writes nothing, and callers check for it before calling. Components
            // keep x, y, z order, so the receiver puts each value back into the same slot.
            switch (mode)
            {
                case AxisSyncMode.AxisX:
                    WriteAngle(data, rotation.eulerAngles.x);
                    break;
                case AxisSyncMode.AxisY:
                    WriteAngle(data, rotation.eulerAngles.y);
                    break;
                case AxisSyncMode.AxisZ:
                    WriteAngle(data, rotation.eulerAngles.z);
                    break;
                case AxisSyncMode.AxisXY:
                    var vXY = new float[] { rotation.eulerAngles.x, rotation.eulerAngles.y };
                    WriteAngles(data, vXY);
                    break;
                case AxisSyncMode.AxisXZ:
                    var vXZ = new float[] { rotation.eulerAngles.x, rotation.eulerAngles.z };
                    WriteAngles(data, vXZ);
                    break;
                case AxisSyncMode.AxisYZ:
                    var vYZ = new float[] { rotation.eulerAngles.y, rotation.eulerAngles.z };
                    WriteAngles(data, vYZ);
                    break;
                case AxisSyncMode.AxisXYZ:
                    var vXYZ = new float[] { rotation.eulerAngles.x, rotation.eulerAngles.y, rotation.eulerAngles.z };
                    WriteAngles(data, vXYZ);
                    break;
            }
        }

        /// <summary>
        /// Low and High are encoded identically: the angle is cast to short, dropping the fraction,
        /// so 359.7 degrees becomes 359.
        /// </summary>
        void WriteAngle(DataObject data, float angle)
        {
            switch (rotationSyncCompression)
            {
                case CompressionSyncMode.None:
                    data.SetFloat(TransformRotationCodec, angle);
                    break;
                case CompressionSyncMode.Low:
                case CompressionSyncMode.High:
                    data.SetInt16(TransformRotationCodec, (short)angle);
                    break;
            }
        }

		/// <summary>
		/// Each element is truncated toward zero on its own; for example 90.6 and 180.2 are sent as
		/// 90 and 180.
		/// </summary>
		void WriteAngles(DataObject data, float[] angles)
        {
            switch (rotationSyncCompression)
            {
                case CompressionSyncMode.None:
                    data.SetFloats(TransformRotationCodec, angles);
                    break;
                case CompressionSyncMode.Low:
                case CompressionSyncMode.High:
                    data.SetInt16s(TransformRotationCodec, angles.Select(elem => (short)elem).ToArray());
                    break;
            }
        }


		/// <summary>
		/// The sync time is stamped even in SyncNone mode, which enables FixedUpdate once any
		/// packet arrives.
		/// </summary>
		public override void OnDeserialize(DataObject data, bool initialState)
        {
            // Unknown or SyncNone modes read nothing, but the sync time below is still stamped.
            switch (transformSyncMode)
            {
                case TransformSyncMode.SyncNone:
                    break;
                case TransformSyncMode.SyncTransform:
                    UnserializeModeTransform(data, initialState);
                    break;
                case TransformSyncMode.SyncRigidbody2D:
                    UnserializeMode2D(data, initialState);
                    break;
                case TransformSyncMode.SyncRigidbody3D:
                    UnserializeMode3D(data, initialState);
                    break;
                case TransformSyncMode.SyncCharacterController:
                    UnserializeModeCharacterController(data, initialState);
                    break;
                default:
                    break;
            }

            m_LastClientSyncTime = Time.time;
        }
        
		private void UnserializeModeCharacterController(DataObject data, bool initialState)
        {
            // With no CharacterController nothing is read, though the caller still stamps the sync
            // time.
            if (m_CharacterController == null)
                return;
			
			// Per-step offset: the gap divided by the send interval, times the fixed step.
			// Example: 1 unit, 0.2 s and 0.02 s give 0.1 per step.
			m_TargetSyncPosition = data.GetValue<float[]>(TransformPositionCodec).ToVector3();
			var targetSyncDistance = (transform.position - m_TargetSyncPosition).magnitude;

			// Large gaps are jumped rather than interpolated, and the offset is computed after
			// this so it becomes zero after a snap.
			if (targetSyncDistance > snapThreshold)
			{
				transform.position = m_TargetSyncPosition;
			}

			var posDiff = m_TargetSyncPosition - transform.position;
			var posDiffPerSecond = posDiff / GetNetworkSendInterval();
			m_FixedPosDiff = posDiffPerSecond * Time.fixedDeltaTime;

			// With AxisSyncMode.None the rotation target keeps whatever value it held before, and
			// the lines below still use it.
			if (syncRotationAxis != AxisSyncMode.None)
            {
                m_TargetSyncRotation3D = UnserializeRotation3D(data);
            }

            // Setting rotation here at once means FixedUpdate skips its slerp for this mode.
            if (interpolateRotation == 0)
                transform.rotation = m_TargetSyncRotation3D;

			// Setting the position directly leaves no remaining gap, so the catch-up move in
			// FixedUpdate has nothing to cover.
			if (m_InterpolateMovement == 0)
				transform.position = m_TargetSyncPosition;

            // The first state applies rotation immediately so the copy does not visibly turn from
            // its spawn orientation.
            if (initialState)
            {
                transform.rotation = m_TargetSyncRotation3D;
            }
		}
        
		private void UnserializeMode3D(DataObject data, bool initialState)
        {
            if (m_RigidBody3D == null)
                return;

            // Position and velocity are both read as three floats, matching what SerializeMode3D
            // writes.
            m_TargetSyncPosition = data.GetValue<float[]>(TransformPositionCodec).ToVector3();
            m_TargetSyncVelocity = data.GetValue<float[]>(TransformVelocityCodec).ToVector3();
			
            if (syncRotationAxis != AxisSyncMode.None)
            {
                m_TargetSyncRotation3D = UnserializeRotation3D(data);
            }
            
            // The spin layout depends on syncRotationAxis, so both settings must match the sender.
            if (syncSpin)
			{
                m_TargetSyncAngularVelocity3D = UnserializeSpin3D(data, syncRotationAxis);
            }

			// The snap also copies velocity so physics continues from the sender's motion.
			var distance = Vector3.Distance(m_RigidBody3D.position, m_TargetSyncPosition);
            // With the default threshold of 5, a body 6 units off jumps and takes the received
            // velocity, while one 4 units off is moved by the velocity set in FixedUpdate.
            if (distance > snapThreshold)
            {
                m_RigidBody3D.position = m_TargetSyncPosition;
                m_RigidBody3D.velocity = m_TargetSyncVelocity;
            }


			// When rotation interpolation is off, rotation and, if synced, spin are applied
			// directly; otherwise FixedUpdate slerps toward the rotation target.
			if (interpolateRotation == 0)
            {
                m_RigidBody3D.rotation = m_TargetSyncRotation3D;

                if (syncSpin)
                {
                    m_RigidBody3D.angularVelocity = m_TargetSyncAngularVelocity3D;
                }
            }

			if (m_InterpolateMovement == 0)
				m_RigidBody3D.position = m_TargetSyncPosition;
        }

		/// <summary>
		/// Mirrors SerializeSpin3D: plain floats under the spin key, the components chosen by the
		/// axis mode.
		/// </summary>
		Vector3 UnserializeSpin3D(DataObject data, AxisSyncMode axisSyncMode)
        {
            // Components left out of the axis mode stay zero; for example AxisXZ with [1.5, -2]
            // gives (1.5, 0, -2).
            Vector3 spin = Vector3.zero;

            switch (axisSyncMode)
            {
                case AxisSyncMode.AxisX:
                    var x = data.GetValue<float>(TransformAngularVelocityCodec);
                    spin.Set(x, 0, 0);
                    break;
                case AxisSyncMode.AxisY:
                    var y = data.GetValue<float>(TransformAngularVelocityCodec);
                    spin.Set(0, y, 0);
                    break;
                case AxisSyncMode.AxisZ:
                    var z = data.GetValue<float>(TransformAngularVelocityCodec);
                    spin.Set(0, 0, z);
                    break;
                case AxisSyncMode.AxisXY:
                    var vXY = data.GetValue<float[]>(TransformAngularVelocityCodec);
                    spin.Set(vXY[0], vXY[1], 0);
                    break;
                case AxisSyncMode.AxisXZ:
                    var vXZ = data.GetValue<float[]>(TransformAngularVelocityCodec);
                    spin.Set(vXZ[0], 0, vXZ[1]);
                    break;
                case AxisSyncMode.AxisYZ:
                    var vYZ = data.GetValue<float[]>(TransformAngularVelocityCodec);
                    spin.Set(0, vYZ[0], vYZ[1]);
                    break;
                case AxisSyncMode.AxisXYZ:
                    var vXYZ = data.GetValue<float[]>(TransformAngularVelocityCodec);
                    spin.Set(vXYZ[0], vXYZ[1], vXYZ[2]);
                    break;
            }

            return spin;
        }
        
		private void UnserializeMode2D(DataObject data, bool initialState)
        {
            if (m_RigidBody2D == null)
                return;

            // ToVector2 leaves z at zero in the stored target.
            m_TargetSyncPosition = data.GetValue<float[]>(TransformPositionCodec).ToVector2();
            m_TargetSyncVelocity = data.GetValue<float[]>(TransformVelocityCodec).ToVector2();

            if (syncRotationAxis != AxisSyncMode.None)
            {
                m_TargetSyncRotation2D = UnserializeRotation2D(data);
            }

            if (syncSpin)
            {
                m_TargetSyncAngularVelocity2D = UnserializeSpin2D(data);
            }

            // The Vector3 target converts to a Vector2 here, so only x and y count toward the snap
            // distance.
            float distance = Vector2.Distance(m_RigidBody2D.position, m_TargetSyncPosition);
            if (distance > snapThreshold)
            {
                m_RigidBody2D.position = m_TargetSyncPosition;
                m_RigidBody2D.velocity = m_TargetSyncVelocity;
            }

            // Direct application replaces the slerp in InterpolateTransformMode2D for this packet.
            if (interpolateRotation == 0)
            {
                m_RigidBody2D.rotation = m_TargetSyncRotation2D;

                if (syncSpin)
                {
                    m_RigidBody2D.angularVelocity = m_TargetSyncAngularVelocity2D;
                }
            }
			
			if (interpolateMovement == 0)
				m_RigidBody2D.position = m_TargetSyncPosition;
			
            // The first state sets rotation at once even when rotation interpolation is on, so the
            // copy starts at the sender's angle.
            if (initialState)
            {
                m_RigidBody2D.rotation = m_TargetSyncRotation2D;
            }
        }
        
		float UnserializeSpin2D(DataObject data)
        {
            // Reads a scalar float, matching the single SetFloat in SerializeMode2D.
            return data.GetValue<float>(TransformAngularVelocityCodec);
        }

		float UnserializeRotation2D(DataObject data)
        {
            // Returns one angle in degrees, a whole number when compression is on.
            return ReadAngle(data);
        }
        
		private void UnserializeModeTransform(DataObject data, bool initialState)
        {
            // Values go straight onto the transform, with no snap threshold and no interpolation.
            transform.position = data.GetValue<float[]>(TransformPositionCodec).ToVector3();

            if (syncRotationAxis != AxisSyncMode.None)
            {
                transform.rotation = UnserializeRotation3D(data);
            }
        }
        
		Quaternion UnserializeRotation3D(DataObject data)
        {
            // Starting from identity means AxisSyncMode.None returns no rotation, and axes that
            // were not sent stay at zero; for example AxisY with 90 gives a 90-degree turn about Y
            // only.
            Quaternion rot = Quaternion.identity;
            Vector3 temp = Vector3.zero;

            // The axis mode is read from the field, so it must match the mode the sender used in
            // SerializeRotation3D.
            switch (syncRotationAxis)
            {
                case AxisSyncMode.AxisX:
                    float xSyncAngle = ReadAngle(data);
                    temp.Set(xSyncAngle, 0, 0);
                    rot.eulerAngles = temp;
                    break;
                case AxisSyncMode.AxisY:
                    float ySyncAngle = ReadAngle(data);
                    temp.Set(0, ySyncAngle, 0);
                    rot.eulerAngles = temp;
                    break;
                case AxisSyncMode.AxisZ:
                    float zSyncAngle = ReadAngle(data);
                    temp.Set(0, 0, zSyncAngle);
                    rot.eulerAngles = temp;
                    break;
                case AxisSyncMode.AxisXY:
                    var vXY = ReadAngles(data);
                    temp.Set(vXY[0], vXY[1], 0);
                    rot.eulerAngles = temp;
                    break;
                case AxisSyncMode.AxisXZ:
                    var vXZ = ReadAngles(data);
                    temp.Set(vXZ[0], 0, vXZ[1]);
                    rot.eulerAngles = temp;
                    break;
                case AxisSyncMode.AxisYZ:
                    var vYZ = ReadAngles(data);
                    temp.Set(0, vYZ[0], vYZ[1]);
                    rot.eulerAngles = temp;
                    break;
                case AxisSyncMode.AxisXYZ:
                    var vXYZ = ReadAngles(data);
                    temp.Set(vXYZ[0], vXYZ[1], vXYZ[2]);
                    rot.eulerAngles = temp;
                    break;
            }

            return rot;
        }

		/// <summary>
		/// Must mirror WriteAngle: with compression the value comes back as a whole number of
		/// degrees.
		/// </summary>
		float ReadAngle(DataObject data)
        {
            switch (rotationSyncCompression)
            {
                case CompressionSyncMode.None:
                    return data.GetValue<float>(TransformRotationCodec);
                case CompressionSyncMode.Low:
                case CompressionSyncMode.High:
                    // The short is widened to float, so a compressed 359 comes back as 359.0.
                    return data.GetValue<short>(TransformRotationCodec);
                default:
                    // Unknown compression values read nothing and give zero degrees.
                    return 0;
            }
        }

		float[] ReadAngles(DataObject data)
        {
            switch (rotationSyncCompression)
            {
                case CompressionSyncMode.None:
                    return data.GetValue<float[]>(TransformRotationCodec);
                case CompressionSyncMode.Low:
                case CompressionSyncMode.High:
                    short[] syncAngles_s = data.GetValue<short[]>(TransformRotationCodec);
                    // Each short is widened to a float in the same order; for example 90 and 180
                    // become 90.0 and 180.0.
                    return syncAngles_s.Select(item => (float)item).ToArray();
                default:
                    return null;
            }
        }
	}

}
