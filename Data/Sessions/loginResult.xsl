<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/">
    <LOGIN_RESPONSE>
      <RETURN_CODE><xsl:value-of select="//PROSIMULADOR/COD_RETURN"/></RETURN_CODE>
      <RETURN_MESSAGE><xsl:value-of select="//PROSIMULADOR/MESSAGE"/></RETURN_MESSAGE>
      <SESSION_ID><xsl:value-of select="(//LECTURE_CONFIG)[1]/AULA_ID"/></SESSION_ID>
      <EXERCICE_BLOCK><xsl:value-of select="(//LECTURE_CONFIG)[1]/EXERCICE_BLOCK"/></EXERCICE_BLOCK>
      <NEXT_AULA><xsl:value-of select="(//LECTURE_CONFIG)[1]/NEXT_AULA"/></NEXT_AULA>
      <ASSIGNED_INSTRUCTOR_CPF><xsl:value-of select="//ASSIGNED_INSTRUCTOR_CPF"/></ASSIGNED_INSTRUCTOR_CPF>
      <ASSIGNED_INSTRUCTOR_NAME><xsl:value-of select="//ASSIGNED_INSTRUCTOR_NAME"/></ASSIGNED_INSTRUCTOR_NAME>
    </LOGIN_RESPONSE>
  </xsl:template>
</xsl:stylesheet>
