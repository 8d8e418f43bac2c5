/*
 * Stand-in de user32.dll de Windows para correr el agente bajo Mono (Linux).
 * No es la biblioteca real: solo las dos funciones que Program.cs llama.
 * - RegisterWindowMessage: el mismo id (0xC000-0xFFFF) para el mismo nombre.
 * - PostMessage: no entrega nada (no hay otra instancia que despertar) y devuelve distinto de cero.
 * El build lo compila como libuser32.so junto a FaceAgent.exe.
 */
int RegisterWindowMessage(const char *name)
{
    unsigned int hash = 5381;
    while (*name)
        hash = hash * 33 + (unsigned char)*name++;
    return 0xC000 + (int)(hash % 0x4000);
}

int PostMessage(void *hwnd, int msg, void *wParam, void *lParam)
{
    return 1;
}
