namespace ArtemisAway
{
    // Medical supplies that the consoles ask of the Doctor.
    public static class MedicalObject
    {
        // A drawn blood sample: the Doctor's DRAW_BLOOD_HYPO slot counts them.
        public const int PREPARED_HYPO = DoctorView.DRAW_BLOOD_HYPO;
    }
}
