namespace ralveRio
{
}
