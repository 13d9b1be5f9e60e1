// MAVSensors
using System.Collections;

namespace torsaFen.IxvaRex
{
    //https://github.com/mavlink/mavlink/blob/master/include/mavlink/v1.0/common/common.xml#L340
    // MAV_SYS_STATUS_SENSOR
    class MAVSensors
    {
        /// <summary>
        /// All 32 bits read false until SetValue replaces the array with the received mask.
        /// </summary>
        BitArray bitArray = new BitArray(32);

        /// <summary>
        /// Nothing to set up here: the field initializer already gives 32 cleared bits.
        /// </summary>
        public MAVSensors()
        {
        }

        /// <summary>
        /// Each getter turns its single-bit mask into a bit index and reads that bit, so 0x01 reads
        /// bit 0 and 0x400 (1 &lt;&lt; 10) reads bit 10; the loop runs again on every read.
        /// </summary>
        public bool gyro { get { return bitArray[ConvertValuetoBitmaskOffset(0x01)]; } }
        public bool accelerometer { get { return bitArray[ConvertValuetoBitmaskOffset(0x02)]; } }
        public bool compass { get { return bitArray[ConvertValuetoBitmaskOffset(0x04)]; } }
        public bool barometer { get { return bitArray[ConvertValuetoBitmaskOffset(0x08)]; } }
        public bool differential_pressure { get { return bitArray[ConvertValuetoBitmaskOffset(0x10)]; } }
        public bool gps { get { return bitArray[ConvertValuetoBitmaskOffset(0x20)]; } }
        public bool optical_flow { get { return bitArray[ConvertValuetoBitmaskOffset(0x40)]; } }
        public bool VISION_POSITION { get { return bitArray[ConvertValuetoBitmaskOffset(0x80)]; } }
        public bool LASER_POSITION { get { return bitArray[ConvertValuetoBitmaskOffset(0x100)]; } }
        public bool GROUND_TRUTH { get { return bitArray[ConvertValuetoBitmaskOffset(0x200)]; } }
        public bool rate_control { get { return bitArray[ConvertValuetoBitmaskOffset(0x400)]; } }
        public bool attitude_stabilization { get { return bitArray[ConvertValuetoBitmaskOffset(0x800)]; } }
        public bool yaw_position { get { return bitArray[ConvertValuetoBitmaskOffset(0x1000)]; } }
        public bool altitude_control { get { return bitArray[ConvertValuetoBitmaskOffset(0x2000)]; } }
        public bool xy_position_control { get { return bitArray[ConvertValuetoBitmaskOffset(0x4000)]; } }
        public bool motor_control { get { return bitArray[ConvertValuetoBitmaskOffset(0x8000)]; } }
        public bool rc_receiver { get { return bitArray[ConvertValuetoBitmaskOffset(0x10000)]; } }
        public bool gyro2 { get { return bitArray[ConvertValuetoBitmaskOffset(0x20000)]; } }
        public bool accel2 { get { return bitArray[ConvertValuetoBitmaskOffset(0x40000)]; } }
        public bool mag2 { get { return bitArray[ConvertValuetoBitmaskOffset(0x80000)]; } }
        public bool geofence { get { return bitArray[ConvertValuetoBitmaskOffset(0x100000)]; } }
        public bool ahrs { get { return bitArray[ConvertValuetoBitmaskOffset(0x200000)]; } }
        public bool terrain { get { return bitArray[ConvertValuetoBitmaskOffset(0x400000)]; } }
        public bool revthrottle { get { return bitArray[ConvertValuetoBitmaskOffset(0x800000)]; } }
        public bool logging { get { return bitArray[ConvertValuetoBitmaskOffset(0x1000000)]; } }

        /// <summary>
        /// These two are out of mask order: 0x10000000 is bit 28 and 0x2000000 is bit 25.
        /// </summary>
        public bool PrearmCheck { get { return bitArray[ConvertValuetoBitmaskOffset(0x10000000)]; } }
        public bool Battery { get { return bitArray[ConvertValuetoBitmaskOffset(0x2000000)]; } }
 


        /// <summary>
        /// Finds n such that input equals 1 &lt;&lt; n by trying n from 0 to 31; for 0x2000 it
        /// stops at 13. An input that is not a single set bit matches nothing and gives 0, the gyro
        /// bit.
        /// </summary>
        private int ConvertValuetoBitmaskOffset(int input) // covert Hex value to Bitmask offset
        {
            for (int offset = 0; offset < 32; offset++)
            {
                if (input == 0x01 << offset)
                    return offset;
            }
            return 0; //fail
        }

        /// <summary>
        /// Replaces the whole array instead of merging, so bits clear in value read false
        /// afterwards. In the default unchecked context the cast keeps the bit pattern, and
        /// BitArray takes bit 0 of the int as index 0, which matches the offsets above.
        /// </summary>
        public void SetValue(uint value)
        {
            bitArray = new BitArray(new int[] { (int)value });
        }

    }
}
