namespace GameEngine_Pet
{
    /// <summary>
    /// One pet as it is handed to a battle: its id and base stats.
    /// </summary>
    public class PetSerializedData_v2
    {
        public string pet_id;
        public float  Attack;
        public float  CurrentHP;
        public float  RecoveryHP;
    }
}
