namespace MIVELIA.TKD.Tests { }
