public enum EType { Location, NormalDungeon, EliteDungeon, EpicDungeon }
