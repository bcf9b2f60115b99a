/*
 * Holds per-device endpoint settings: an SDL host address with its ports as strings, plus numeric
 * command, file-transfer and video-codec values.
 */
namespace Communication.Model
{
    public class EquipmentInfo
    {
        public string SDLHostIP { get; set; }
        public string SDLVideoPort { get; set; }
        public string SDLCommandPort { get; set; }

        public int CommandPort { get; set; }
        public int TransFilePort { get; set; }
        public int VideoCodec { get; set; }
    }
}
